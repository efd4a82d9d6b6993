using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using MeldeRix.Util;

namespace MeldeRix.SimulationSettings
{
    /// <summary>
    /// Owns the current settings instance, handles XML loading and saving, and raises the change
    /// events for listeners.
    /// </summary>
    public class SimulationSettingsProvider : ISimulationSettingsProviderEvents
    {
        private SimulationSettings instance;

        private static readonly Dictionary<string, XmlSerializer> serializerCache = new Dictionary<string, XmlSerializer>();

        private XmlSerializer GetSerializer()
        {
            Type[] types = ExtraTypes.ToArray();
            string key = string.Join("|", Array.ConvertAll(types, t => t.AssemblyQualifiedName));
            lock (serializerCache)
            {
                XmlSerializer serializer;
                if (!serializerCache.TryGetValue(key, out serializer))
                {
                    serializer = new XmlSerializer(typeof(SimulationSettings), types);
                    serializerCache[key] = serializer;
                }
                return serializer;
            }
        }



        public SimulationSettingsProvider(Unit unit)
        {
            this.Units = unit;
            // Derived settings types and the type of CustomSettings must be added here before
            // Serialize or Deserialize is called.
            ExtraTypes = new List<Type>();
        }



        #region events methods
        public event EventHandler SimulationSettingsChanged;

        public event EventHandler<SimulationSettingsChangedEventArgs> SimulationReinstantiationRequired;

        public event EventHandler<SimulationSettingsChangedEventArgs> SimulationResetRequired;

        public event EventHandler ToolpathSettingsChanged;

        /// <summary>
        /// this event is triggered right before Serializing the SimulationSettings, to provide
        /// a chance for customSettings to update themselves inside the settings object.
        /// </summary>
        public event EventHandler BeforeSerialize;

        /// <summary>
        /// this event is triggered right after Deserializing the SimulationSettings, to provide
        /// a chance for customSettings to get their values from the settings object.
        /// </summary>
        public event EventHandler AfterDeserialize;

        public event EventHandler RedrawRequired;

        public event EventHandler MachineColorsUpdateRequired;


        /// <summary>
        /// Fire* methods raise events only; nothing in this class calls them except the serialize
        /// and load paths.
        /// </summary>
        public void FireSimulationReinstantiationRequired(SettingsCategoryFlags modifiedCategories)
        {
            SimulationReinstantiationRequired?.Invoke(this, new SimulationSettingsChangedEventArgs(modifiedCategories));
        }

        public void FireSimulationResetRequired(SettingsCategoryFlags modifiedCategories)
        {
            SimulationResetRequired?.Invoke(this, new SimulationSettingsChangedEventArgs(modifiedCategories));
        }

        public void FireSimulationSettingsChanged(EventArgs args)
        {
            SimulationSettingsChanged?.Invoke(this, args);
        }

        public void FireToolpathSettingsChanged()
        {
            ToolpathSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void FireBeforeSerialize()
        {
            BeforeSerialize?.Invoke(this, EventArgs.Empty);
        }

        public void FireAfterDeserialize()
        {
            AfterDeserialize?.Invoke(this, EventArgs.Empty);
        }

        public void FireRedrawRequired()
        {
            RedrawRequired?.Invoke(this, EventArgs.Empty);
        }

        public void FireMachineColorsUpdateRequired()
        {
            MachineColorsUpdateRequired?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// Must be assigned before Instance, Deserialize or ToDefaults are used, because all three
        /// call it.
        /// </summary>
        public ISimulationSettingsProviderHelper Helper { get; set; }

        public SimulationSettings Instance
        {
            get { return instance; }
            set
            {
                // Units are applied before the instance is stored, so listeners never see settings
                // in the wrong units.
                Helper.UpdateUnits(value, Units);
                instance = value;
            }
        }

        public List<Type> ExtraTypes { get; set; }
        public Unit Units { get; set; }

        public void Serialize(TextWriter writer)
        {
            Serialize(writer, Instance);
        }

        /// <summary>
        /// This is identical to Serialize() except that it serializes the provided SimulationSettings object instead of the provider's current Instance.
        /// </summary>
        public void Serialize(TextWriter writer, SimulationSettings settings)
        {
            // Raised first so that custom settings can write their state into the object before it
            // is serialized.
            FireBeforeSerialize();
            XmlSerializer serializer = GetSerializer();
            // The file is in millimetres, the unit Deserialize reads it in.
            Helper.UpdateUnits(settings, Unit.mm);
            serializer.Serialize(writer, settings);
            Helper.UpdateUnits(settings, Units);
        }

        public void Deserialize(TextReader reader)
        {
            // Types of classes inheriting from SimulationSettings have to be manually specified as extra types when instantiating the serializer.
            XmlSerializer ser = GetSerializer();
            // Loading always starts from constructed defaults. The XML then overwrites those
            // values, so elements missing from the file are already filled.
            SimulationSettings newSimulationSettings = (SimulationSettings)ser.Deserialize(reader);

            // Only known file versions are accepted
            if (!SimulationSettings.FirstVersion.Equals(newSimulationSettings.Version))
            {
                // Any other version, including a missing one (null), is rejected before anything
                // is merged into the current instance.
                throw new Exception("The version " + newSimulationSettings.Version +
                    " is not known!" +
                    "The default settings specified could not be loaded.");
            }

            // When loading a simulation settings file into an existing object, non-null values should not be replaced by defaults.
            newSimulationSettings.SetDefaultValues(true);

            Helper.UpdateUnits(newSimulationSettings, Units);

            // Instance must already be set; fields that are not in the XML are copied over so the
            // merge leaves them unchanged.
            this.KeepIgnoredValues(newSimulationSettings, Instance);

            // Loaded values are merged into the existing Instance rather than replacing it, so
            // references that other code holds to Instance stay valid.
            ObjectChangeTracker.Merge(newSimulationSettings, Instance);
            FireAfterDeserialize();
        }

        public void ToDefaults()
        {
            // Like Deserialize, but the source of the new values is the helper's defaults for the
            // current units.
            SimulationSettings freshInstance = Helper.CreateDefaults(Units);

            this.KeepIgnoredValues(freshInstance, Instance);

            ObjectChangeTracker.Merge(freshInstance, Instance);
            FireAfterDeserialize();
        }

        /// <summary>
        /// Simulation settings that are in XML but can't be set through the UI, are undesirably overwritten
        /// while merging with the instance.
        /// This method preserves the values in the new settings read from XML for those settings by overwriting them with the original values.
        /// The merge will no longer merge these values, thus preserving them.
        /// </summary>
        private void KeepIgnoredValues(SimulationSettings toSettings, SimulationSettings fromSettings)
        {
            // XML settings that have to be preserved:
            toSettings.Tolerances.CollisionCheckerToolProfileTolerance = fromSettings.Tolerances.CollisionCheckerToolProfileTolerance;
            // These fields are excluded from the XML, so the loaded object holds only their
            // initializer values of 0 and would otherwise overwrite the live values.
            toSettings.Tolerances.CollisionCheckerHolderToolProfileTolerance = fromSettings.Tolerances.CollisionCheckerHolderToolProfileTolerance;
            toSettings.Tolerances.ToolMeshProfileTolerance = fromSettings.Tolerances.ToolMeshProfileTolerance;
            toSettings.Tolerances.InitialStockToleranceReadOnly = fromSettings.Tolerances.InitialStockToleranceReadOnly;
            toSettings.Tolerances.LatheCutOffTolerance = fromSettings.Tolerances.LatheCutOffTolerance;
            toSettings.Tolerances.ArcInterpolationTolerance = fromSettings.Tolerances.ArcInterpolationTolerance;

            toSettings.VerifySettings.DataModel = fromSettings.VerifySettings.DataModel;

            // Not settable anywhere:
            toSettings.VerifySettings.AllowAutoAdjustPrecision = fromSettings.VerifySettings.AllowAutoAdjustPrecision;
        }

    }
}
