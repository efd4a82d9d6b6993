/*
 * Holds static debug flags read from the DebugEngine section of UBVS.ini, which sits next to the
 * executing assembly. Each public static property is one flag, and its DefaultValue attribute does
 * two jobs: it supplies the value passed along to the reader, and its runtime type chooses whether
 * Reload reads the entry as bool, int, string or float. The static constructor runs Reload once,
 * so the first access to any member already sees the file's values. Reload can be called again
 * later and raises Reloaded when done. ToDefault resets every flag to its attribute value, and
 * ToString writes the current values out as INI text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MeldeRix.Misc;

namespace MeldeRix
{
    public class UbvsIniParams
    {
        /// <summary>
        /// Raised at the end of each Reload with a null sender and empty arguments, once every flag
        /// holds its new value; ToDefault does not raise it.
        /// </summary>
        public static event EventHandler Reloaded;

        private const string INI_SECTION = "DebugEngine";
        /// <summary>
        /// Static field initializers run before the static constructor body, so this path is
        /// already set when the constructor calls Reload.
        /// </summary>
        private static readonly string iniFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "UBVS.ini");


        /// <summary>
        /// The first use of the class triggers one Reload; if that throws, the type initializer
        /// fails and the class cannot be used.
        /// </summary>
        static UbvsIniParams()
        {
            UbvsIniParams.Reload(); // make sure it is initialized with the values read from config file
        }

        #region Ini-flags

        /// <summary>
        /// Every public property here is picked up by reflection. It must be static, because values
        /// are set with a null target, and it must carry a non-null DefaultValue of type bool, int,
        /// string or float, or Reload throws.
        /// </summary>
        [DefaultValue(false)]
        public static bool ShowDebugUi { get; set; }

        [DefaultValue(false)]
        public static bool DisableToolpathCache { get; set; }

        [DefaultValue(false)]
        public static bool DumpPickingImages { get; set; }

        [DefaultValue(false)]
        public static bool DisableVerification { get; set; }

        [DefaultValue(false)]
        public static bool DisableBackplot { get; set; }

        [DefaultValue(false)]
        public static bool DisableCNCSim { get; set; }

        [DefaultValue(false)]
        public static bool EnableTeleportMovesCNCSim { get; set; }

        [DefaultValue(false)]
        public static bool DisableRendering { get; set; }

        [DefaultValue(false)]
        public static bool DisableDrawAndRenderForCutsim { get; set; }

        [DefaultValue(true)]
        public static bool EnableSyncViewFromWelrivik { get; set; } //should be enabled by all means
        
        [DefaultValue(true)]
        public static bool EnableSyncViewToWelrivik { get; set; }   //should be enabled by all means
        
        [DefaultValue(false)]
        public static bool EnableProfiling { get; set; }

        [DefaultValue(0)]
        [Description("0=AutoSelection, 1=3-Axis, 2=5-Axis")]
        public static int ForceDataModel { get; set; }

        [DefaultValue(false)]
        public static bool AbstractRendererWireframeEnabled { get; set; }

        [DefaultValue(false)]
        public static bool AbstractRendererDisplayIntermediateTriangulationEnabled { get; set; }

        [DefaultValue(true)]
        public static bool ParalellizeMultiVerifier { get; set; }

        [DefaultValue(true)]
        public static bool QualityDrawBackgroundEnabled { get; set; }

        [DefaultValue(true)]
        public static bool QualityDrawOnZoomEnabled { get; set; }

        [DefaultValue(-1)]
        [Description("0=Disabled, 1=Enabled, -1=Ignore ini flag")]
        public static int GpuSim { get; set; }

        [DefaultValue(-1)]
        [Description("0=Disabled, 1=Enabled, -1=Ignore ini flag")]
        public static int GpuSimMT { get; set; }

        [DefaultValue(false)]
        public static bool GpuOnly { get; set; }

        [DefaultValue(true)]
        public static bool ATFLogEnabled { get; set; }

        [DefaultValue(false)]
        public static bool ShowAQProgressBarsForDebugging { get; set; }

        [DefaultValue(-1)]
        [Description("0=Disabled, 1=Enabled, -1=Ignore ini flag")]
        public static int MSimBetweenMovesChecking { get; set; }

        [DefaultValue(1)]
        [Description("0=Single step simulation")]
        public static int AutoFlushPercent { get; set; }

        /// <summary>
        /// The empty-string default makes Reload read this entry through GetString rather than a
        /// numeric or boolean getter.
        /// </summary>
        [DefaultValue("")]
        public static string OpenGlVersion { get; set; }

        [DefaultValue(true)]
        public static bool LowGraphicMemoryMode { get; set; }

        [DefaultValue(true)]
        public static bool SortTransparentItems { get; set; }

        [DefaultValue(false)]
        public static bool DisableSpaceMouse { get; set; }

        [DefaultValue(false)]
        public static bool UseOpenGlTwoSidedLighting { get; set; }

        [DefaultValue(false)]
        public static bool LogDebugWin { get; set; }

        [DefaultValue(true)]
        public static bool UseMeshIndizes { get; set; }

        [DefaultValue(true)]
        public static bool UseOneVbo { get; set; }

        [DefaultValue(false)]
        public static bool OglAutoInvalidate { get; set; }

        [DefaultValue(false)]
        public static bool OglShowFPS { get; set; }

        [DefaultValue(false)]
        public static bool OglDisableAntiAliasing { get; set; }

        [DefaultValue(false)]
        public static bool DrawInPickingMode { get; set; }

        [DefaultValue(false)]
        public static bool HideWinFormsHost { get; set; }

        [DefaultValue(false)]
        public static bool SimulateHolesInTool { get; set; }

        [DefaultValue(false)]
        public static bool StockSpindleModeAutoSelect { get; set; }

        [DefaultValue(false)]
        public static bool UnloadAppDomain { get; set; }

        [DefaultValue(true)]
        public static bool ShowCollTolWarning { get; set; }

        [DefaultValue(false)]
        public static bool BuildDebugPresentations { get; set; }

        [DefaultValue(1)]
        public static int StockPrecisionFactor { get; set; }

        [DefaultValue(1)]
        public static int MaxSpeedTriangulationRate { get; set; }

        [DefaultValue(120)]
        public static int MinSpeedTriangulationRate { get; set; }

        [DefaultValue(6000)]
        public static int MaxSpeedMovesPerSecond { get; set; }

        [DefaultValue(5)]
        public static int MinSpeedMovesPerSecond { get; set; }

        [DefaultValue(false)]
        public static bool JobSetupEnabled { get; set; }

        [DefaultValue(false)]
        public static bool DisableShortestWayCAxis { get; set; }

        [DefaultValue(60)]
        public static int TimeBasedFPS { get; set; }

        [DefaultValue(true)]
        public static bool RealArcCutting_Enabled { get; set; }

        [DefaultValue(false)]
        public static bool Highlight_3DVisualTools { get; set; }

        [DefaultValue(false)]
        public static bool Disable_3DVisualTools { get; set; }

        [DefaultValue(false)]
        public static bool SmartMeasure_DebugDraw { get; set; }

        [DefaultValue(false)]
        public static bool RespectRTCPOnDuringRapidMoves_Enabled { get; set; }

        [DefaultValue(false)]
        public static bool AlwaysShowNodeGnomon_Enabled { get; set; }

        [DefaultValue(false)]
        public static bool OldWayThreading { get; set; }

        [DefaultValue(false)]
        public static bool ExportApilog { get; set; }

        [DefaultValue(true)]
        public static bool AllowProcessing { get; set; }

        [DefaultValue(true)]
        public static bool BatchBufferMoves { get; set; }

        [DefaultValue(true)]
        public static bool RunFFinATF { get; set; }

        [DefaultValue(true)] // when setting to false there are holes in the workpiece (or missing material)
        public static bool LinearMovesProcessedWithMotionContainer { get; set; }

        [DefaultValue(true)]
        public static bool RapidInsideMotionContainer { get; set; }

        [DefaultValue(true)]
        public static bool MoveCommandsContainer { get; set; }

        [DefaultValue(true)]
        public static bool DeactivateFlushWhenMoveCommandsContainer { get; set; }
        #endregion

        /// <summary>
        /// Goes over every flag, reads its entry with the IniFileService getter that matches the
        /// default's type, passing the default along, and stores the result through reflection. For
        /// example, ShowDebugUi has DefaultValue(false), so it is read with GetBool("DebugEngine",
        /// "ShowDebugUi", false, iniFilePath).
        /// </summary>
        public static void Reload()
        {
            foreach (var info in UbvsIniParams.GetIniFlags())
            {
                // The property name is used unchanged as the key in the file.
                var name = info.Name;
                var defaultValue = UbvsIniParams.GetDefaultValueFromAttribute(info);
                if (defaultValue is bool)
                {
                    bool defaultB = (bool)defaultValue;
                    var value = IniFileService.GetBool(INI_SECTION, name, defaultB, iniFilePath);
                    info.SetValue(null, value, null);
                }
                else if (defaultValue is int)
                {
                    int defaultI = (int)defaultValue;
                    var value = IniFileService.GetInt(INI_SECTION, name, defaultI, iniFilePath);
                    info.SetValue(null, value, null);
                }
                else if (defaultValue is string)
                {
                    string defaultS = (string)defaultValue;
                    var value = IniFileService.GetString(INI_SECTION, name, defaultS, iniFilePath);
                    info.SetValue(null, value, null);
                }
                else if (defaultValue is float)
                {
                    float defaultF = (float)defaultValue;
                    var value = IniFileService.GetFloat(INI_SECTION, name, defaultF, iniFilePath);
                    info.SetValue(null, value, null);
                }
                else
                {
                    // A default of any other type, such as double or an enum, stops the reload
                    // here. Flags handled earlier in the loop keep their new values, and Reloaded
                    // is not raised.
                    throw new InvalidOperationException();
                }
            }

            // Raised only after the loop completes, so handlers see the full set of values.
            if (Reloaded != null)
            {
                Reloaded(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Writes each attribute default straight into its property without reading the file. The
        /// boxed attribute value is stored as it is, so its type must match the property's type.
        /// </summary>
        public static void ToDefault()
        {
            foreach (var info in UbvsIniParams.GetIniFlags())
            {
                object defaultValue = GetDefaultValueFromAttribute(info);

                info.SetValue(null, defaultValue, null);
            }
        }

        /// <summary>
        /// Builds INI text with a [DebugEngine] header and one "Name = value" line per flag, sorted
        /// by name. When the flag has a Description, a "# Name: text" line comes first. For
        /// example, GpuSim at -1 gives its description line followed by "GpuSim = -1".
        /// </summary>
        public static string ToString()
        {
            var output = new StringBuilder();
            output.AppendLine("[" + INI_SECTION + "]");
            foreach (var info in GetIniFlags().OrderBy(x => x.Name))
            {
                string descriptionString = GetDescriptionStringFromAttribute(info);
                if (descriptionString != null)
                {
                    output.AppendLine("# " + info.Name + ": " + descriptionString);
                }
                object value = info.GetValue(null, null);
                // Booleans are written as 1 or 0, so ShowDebugUi set to true becomes "ShowDebugUi
                // = 1".
                if (value.GetType().Equals(typeof(bool)))
                {
                    value = Convert.ChangeType(value, typeof(int));
                }

                // The invariant culture keeps numbers in one format whatever the machine's locale,
                // so a float is written with a dot as the decimal separator.
                string valueString = string.Format(CultureInfo.InvariantCulture, "{0}", value);

                output.AppendLine(info.Name + " = " + valueString);
            }
            return output.ToString();
        }

        /// <summary>
        /// Type.GetProperties without binding flags returns only public properties, so the private
        /// helpers and the Reloaded event are never treated as flags.
        /// </summary>
        private static IEnumerable<PropertyInfo> GetIniFlags()
        {
            return typeof(UbvsIniParams).GetProperties();
        }

        private static object GetDefaultValueFromAttribute(PropertyInfo anInfo)
        {
            // Takes the first DefaultValue attribute found; the false argument means inherited
            // attributes are not searched.
            object result = (from a in anInfo.GetCustomAttributes(false).OfType<DefaultValueAttribute>()
                             select a.Value).FirstOrDefault();

            // A missing attribute and a DefaultValue(null) both end here, since either way the
            // result is null.
            if (result == null)
            {
                throw new InvalidOperationException("Ini-flag " + anInfo.Name + " has no default value");
            }
            return result;
        }

        private static string GetDescriptionStringFromAttribute(PropertyInfo anInfo)
        {
            // Returns null when the property has no Description attribute, and ToString then
            // writes no comment line for that flag.
            string result = (from a in anInfo.GetCustomAttributes(false).OfType<DescriptionAttribute>()
                             select a.Description).FirstOrDefault();
            return result;
        }

    }
}
