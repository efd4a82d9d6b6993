using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MeldeRix.Streaming
{
    /// <summary>
    /// Represents the version of the model used to serialize/deserialize between C++ and .NET.
    /// </summary>
    public struct Version : IEquatable<Version>
    {
        // Version Changelog :
        // Every time you're about to change the serialization format of a deprecable type (which is the case in most situations), 
        // you will need to create a new version by appending it 
        // at the end of the following list (and not in the middle).
        // Such a format change might be :
        // - add or remove member
        // - change type of member
        // - change name of namespace
        // - add or remove namespace

        public const string V45 = "Added GPUSimulation in UbvsStartupInfo";
        public const string V44 = "Added FlushAllPosedMoves from chook";
        public const string V43 = "Added LegacyArcs in IOFData";
        public const string V42 = "Added AxesWithDisabledWarnings in IOFMoveAttributes";
        public const string V41 = "Added NoCuttingOrCC flag to each CNCData move";
        public const string V40 = "Added SeepAngle in Arc attribute used by CncSim for EPE";
        public const string V39 = "Added Additive Simulation flag";
        public const string V38 = "Added Flush All Moves from chook";
        public const string V37 = "Added AdditiveCommands";
        public const string V36 = "Added visual meshes for 3d tools";  
        public const string V35 = "Added metal textures to UBVS";
        public const string V34 = "Add WCS name for Toolpath Analysis";
        public const string V33 = "Arc attribute used by CncSim for EPE";
        public const string V32 = "Change parameter type from int to LatheComponents for some functions";
        public const string V31 = "Replaced Points On Surface with Tool Contact Points";
        public const string V30 = "Remove Solid Works";
        public const string V29 = "Retrieve MW_SIMULATION_START index from current move";
        public const string V28 = "Fix MachineTree serialization namespaces";
        public const string V27 = "Make MW_STOP a flag inside ExtMoveAttributes";
        public const string V26 = "MW_KEEP_PART and MW_KEEP_PART_ALONG_LINE support for EPE";
        public const string V25 = "MW_SIMULATION_START and MW_STOP support for EPE";
        public const string V24 = "Made Points On Surface visible";
        public const string V23 = "Add cloning feature";
        public const string V22 = "Add External Post flag";
        public const string V21 = "Add Precision Index update";
        public const string V20 = "Format for extended MoveList";
        public const string V19 = "Unify models namespaces";
        public const string V18 = "MoveCommentHeaders for extended move list";
        public const string V17 = "Xml Serialization";
        public const string V16 = "Extended MoveList";
        public const string V15 = "Add LatheCheckInsert in ToolInfo";
        public const string V14 = "Removed ATF data from stream";
        public const string V13 = "Added PartHandlingOperation flag in OperationInfo";
        public const string V12 = "Rearranged API calls";
        public const string V11 = "Add Move Turning Multi Axis";
        public const string V10 = "Master model flag for SetStockComplete";
        public const string V09 = "Add Color and MasterModel flag for Workpiece, also EPE Info";
        public const string V08 = "Add List of MeshReplacements to SetMachineSimulationOperation";
        public const string V07 = "Add List of ToolJobInfos to SetMachineSimulationOperation";
        public const string V06 = "Add IsAdditive flag to ToolInfo";
        public const string V05 = "Add magazine to MachineTree";
        public const string V04 = "Add workpiece & workpiece transform to MachineTree";
        public const string V03 = "UBVS External Posting";
        public const string V02 = "cadcam types serialization"; 
        public const string V01 = "moved TP to C#";

        /// <summary>
        /// Builds both lookup tables once, when the type is first used. Any exception thrown here
        /// surfaces as a TypeInitializationException and leaves Version unusable for the rest of
        /// the process.
        /// </summary>
        static Version()
        {
            versionsById = new Dictionary<int, Version>();
            versionsByName = new Dictionary<string, Version>();

            // IsLiteral with !IsInitOnly keeps only const string fields. Static readonly fields
            // and the Current and LastCompatible properties are never registered as versions.
            FieldInfo[] versions = typeof(Version).GetFields(BindingFlags.Static | BindingFlags.Public)
                .Where(x => x.FieldType == typeof(string)).Where(x => x.IsLiteral).Where(x => !x.IsInitOnly).ToArray();

            foreach (var version in versions)
            {
                int intVersion;
                // Remove(0, 1) drops the first character whatever it is, so "V45" gives 45 and
                // "V01" gives 1. A name like "V4a" aborts type initialization.
                if (!int.TryParse(version.Name.Remove(0, 1), out intVersion))
                    throw new Exception("Parsing versions failed! Please name them with a leading \"V\" followed by an integer (e.g. \"V01\", \"V02\", ...).");

                Version v = new Version(intVersion, (string)version.GetValue(null));
                // Dictionary.Add throws on a duplicate ID, so "V1" and "V01" could not both be
                // declared.
                versionsById.Add(v.ID, v);
                // The key is the description text, not the constant's name. Two constants with
                // identical text also throw here.
                versionsByName.Add(v.Name, v);
            }

            // Current is the highest ID, not the last declared constant. With V45 present it is
            // 45. With no constants at all, Max throws on the empty key set.
            Current = versionsById[versionsById.Keys.Max()];
        }

        /// <summary>
        /// The current version of the model. 
        /// This should always be equal to the latest version specified in the list above!
        /// </summary>
        public static Version Current { get; }

        /// <summary>
        /// V12 is a string constant, so this goes through the implicit conversion below and looks
        /// up the description text on every call.
        /// </summary>
        public static Version LastCompatible { get { return V12; } }

        private static readonly Dictionary<int, Version> versionsById;
        private static readonly Dictionary<string, Version> versionsByName;

        /// <summary>
        /// Converts between <see cref="String"/> to version <see cref="Version"/>.
        /// </summary>
        /// <param name="name">The name of the version, see <seealso cref="Version"/> for a list of declared versions.</param>
        /// <returns>A version that can be compared with the current version.</returns>
        public static Version FromName(string name)
        {
            Version v;
            // The lookup matches the description text exactly, for example "Rearranged API calls",
            // not the identifier "V12". A null name makes TryGetValue throw ArgumentNullException
            // instead of the ArgumentException below.
            if (!versionsByName.TryGetValue(name, out v))
                throw new ArgumentException($"\"{name}\" is not a valid version! Please refer to names defined in class \"Version\".");
            return v;
        }

        /// <summary>
        /// A version that can be compared with <see cref="Current"/>.
        /// </summary>
        public Version(int id, string name) : this()
        {
            // The ": this()" initializer is needed so the struct is definitely assigned before the
            // auto-property setters run.
            ID = id;
            Name = name;
        }

        /// <summary>
        /// The ID of the version. This usually nothing but an automatically counter number.
        /// </summary>
        public int ID { get; private set; }

        /// <summary>
        /// The name of the version. Each class that supports serialization has a history class that will serialize itself
        /// based on the version namings. Serialization and deserialization will then only occur depending on the version
        /// needed. 
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Converts from string "x - y" to Version.
        /// Only required for deserialization.
        /// </summary>
        /// <param name="versionStr">Version string</param>
        /// <returns>A Version in "x - y" format.</returns>
        public static Version Parse(string versionStr)
        {
            try
            {
                // Expects the ToString layout "id - name", for example "12 - Rearranged API calls"
                // gives ID 12 and name "Rearranged API calls". Only the text between the first and
                // second '-' becomes the name. The result is not checked against the declared
                // versions.
                string[] splitted = versionStr.Split(new char[] { '-' });
                int id = int.Parse(splitted[0].Trim());
                string name = splitted[1].Trim();

                return new Version(id, name);
            }
            catch (Exception)
            {
                // A null input, a missing '-' or a non-numeric ID all end up here, so callers only
                // need to handle FormatException.
                throw new FormatException("Wrong version format : \"" + versionStr + "\"");
            }
        }

        /// <summary>
        /// Determines if me <see cref="Version"/> is equal an <code>other</code> <see cref="Version"/>.
        /// </summary>
        /// <param name="other">The <see cref="Version"/> object to be compared with.</param>
        /// <returns>Whether both <see cref="Version"/> are the same or not.</returns>
        public bool Equals(Version other)
        {
            // Only the ID takes part, so a parsed version whose name differs from the declared
            // text still equals the declared one. GetHashCode and the operators below follow the
            // same rule.
            return ID == other.ID;
        }

        /// <summary>
        /// Determines if me <see cref="Version"/> is equal an <code>other</code> <see cref="Version"/>.
        /// </summary>
        /// <param name="obj">The <see cref="Version"/> object to be compared with.</param>
        /// <returns>Whether both <see cref="Version"/> are the same or not.</returns>
        public override bool Equals(object obj)
        {
            if (obj is Version v)
                return Equals(v);
            return false;
        }

        /// <summary>
        /// Converts the <see cref="Version"/> to it's <see cref="Name"/> and it's <see cref="ID"/> properties.
        /// </summary>
        /// <returns>The name of the version.</returns>
        public override string ToString()
        {
            // Produces the exact layout Parse reads back, for example "45 - Added GPUSimulation in
            // UbvsStartupInfo".
            return string.Format("{0} - {1}", ID, Name);
        }

        /// <summary>
        /// Hash code for <see cref="Version"/>, which is its <see cref="ID"/>.
        /// </summary>
        /// <returns>A hash code for the <see cref="Version"/>.</returns>
        public override int GetHashCode()
        {
            return ID;
        }

        /// <summary>
        /// Compares one <see cref="Version"/> to see if this left side <see cref="Version"/> class
        /// equals the right side <code>other</code> <see cref="Version"/> class.
        /// </summary>
        /// <param name="me"><see cref="Version"/> on the left side.</param>
        /// <param name="other"><see cref="Version"/> on the right side.</param>
        /// <returns>Whether both <see cref="Version"/> are the same or not.</returns>
        public static bool operator ==(Version me, Version other)
        {
            return me.ID == other.ID;
        }

        /// <summary>
        /// Compares one <see cref="Version"/> to see if this left side <see cref="Version"/> class
        /// is not equal the right side <code>other</code> <see cref="Version"/> class.
        /// </summary>
        /// <param name="me"><see cref="Version"/> on the left side.</param>
        /// <param name="other"><see cref="Version"/> on the right side.</param>
        /// <returns>Whether both <see cref="Version"/> are the same or not.</returns>
        public static bool operator !=(Version me, Version other)
        {
            return me.ID != other.ID;
        }

        /// <summary>
        /// Compares one <see cref="Version"/> to see if this left side <see cref="Version"/> class
        /// occurs before the right side <code>other</code> <see cref="Version"/>.
        /// </summary>
        /// <param name="me"><see cref="Version"/> on the left side.</param>
        /// <param name="other"><see cref="Version"/> on the right side.</param>
        /// <returns>Whether <see cref="Version"/> left side is less than right side or not.</returns>
        public static bool operator <(Version me, Version other)
        {
            // default(Version) has ID 0, so it orders before every declared version.
            return me.ID < other.ID;
        }

        /// <summary>
        /// Compares one <see cref="Version"/> to see if this left side <see cref="Version"/> class
        /// occurs after the right side <code>other</code> <see cref="Version"/>.
        /// </summary>
        /// <param name="me"><see cref="Version"/> on the left side.</param>
        /// <param name="other"><see cref="Version"/> on the right side.</param>
        /// <returns>Whether <see cref="Version"/> left side is greater than right side or not.</returns>
        public static bool operator >(Version me, Version other)
        {
            return me.ID > other.ID;
        }

        /// <summary>
        /// Compares one <see cref="Version"/> to see if this left side <see cref="Version"/> class
        /// occurs before or is equal the right side <code>other</code> <see cref="Version"/>.
        /// </summary>
        /// <param name="me"><see cref="Version"/> on the left side.</param>
        /// <param name="other"><see cref="Version"/> on the right side.</param>
        /// <returns>Whether <see cref="Version"/> left side is less than or equal to right side or not.</returns>
        public static bool operator <=(Version me, Version other)
        {
            return me.ID <= other.ID;
        }

        /// <summary>
        /// Compares one <see cref="Version"/> to see if this left side <see cref="Version"/> class
        /// occurs after or is equal the right side <code>other</code> <see cref="Version"/>.
        /// </summary>
        /// <param name="me"><see cref="Version"/> on the left side.</param>
        /// <param name="other"><see cref="Version"/> on the right side.</param>
        /// <returns>Whether <see cref="Version"/> left side is greater than or equal to right side or not.</returns>
        public static bool operator >=(Version me, Version other)
        {
            return me.ID >= other.ID;
        }

        /// <summary>
        /// Overloaded convert method that takes <see cref="string"/>s as an argument.
        /// </summary>
        /// <param name="name">Name of the <see cref="Version"/>.</param>
        /// <returns>A <seealso cref="Version"/> based on the predefined versions.</returns>
        public static implicit operator Version(string name)
        {
            // Lets the string constants be used directly as versions, for example "v >=
            // Version.V20". Any text not declared as a constant throws ArgumentException.
            return FromName(name);
        }
    }
}
