/*
 * Holds the settings for a simulation run as XML-serializable sections (tolerances, stop and
 * auto-bookmark conditions, verify, backplot, rendering, interpolation) plus an untyped custom
 * object. Every constructor ends up in SetDefaultValues(false), which creates any missing section
 * object and then writes a default into each field it names. Called with true, SetDefaultValues
 * only fills fields that have no value yet, so values already present survive. A private helper
 * class carries that skip flag into each field update, so every default is one call. A separate
 * event-args class carries the changed categories to listeners of a settings-changed event.
 */
using System;
using System.Xml.Serialization;
using System.Drawing;
using MeldeRix.Util;

namespace MeldeRix.SimulationSettings
{
    /// <summary>
    /// XmlInclude lets XmlSerializer recognize ColorGradient instances in members declared with a
    /// base type or as object, such as CustomSettings.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(ColorGradient))]
    public class SimulationSettings
    {
        /// <summary>
        /// Only version string defined so far. CurrentVersion is set from it.
        /// </summary>
        public static readonly string FirstVersion = "v1.0";

        /// <summary>
        /// SetDefaultValues writes this into Version on every call, even when skipNonNullValues is
        /// true. A loaded Version is therefore replaced whenever defaults are refreshed.
        /// </summary>
        public static readonly string CurrentVersion = FirstVersion;

        /// <summary>
        /// Serialized as an XML attribute on the root element rather than as a child element.
        /// </summary>
        [XmlAttribute("Version")]
        public string Version;

        public TolerancesSet Tolerances;
        public SimulationConditionsType StopConditions;
        public SimulationConditionsType AutoBookmarkConditions;
        public VerifySettingsType VerifySettings;
        public BackplotSettingsType BackplotSettings;
        public RenderingSettingsType RenderingSettings;
        public InterpolationSettingsType InterpolationSettings;

        /// <summary>
        /// Declared as object, so XmlSerializer can only handle runtime types it knows about, such
        /// as those listed through XmlInclude.
        /// </summary>
        public object CustomSettings;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. Defaults set here are
        /// overwritten by any elements present in the XML that is read afterwards.
        /// </summary>
        public SimulationSettings()
        {
            SetDefaultValues(false);
        }

        /// <summary>
        /// Chains to the parameterless constructor, so all defaults are in place before
        /// CustomSettings is assigned.
        /// </summary>
        public SimulationSettings(object customSettings) : this()
        {
            this.CustomSettings = customSettings;
        }

        /// <summary>
        /// Excluded from XML because it only forwards to VerifySettings.ShowEdges, which is
        /// serialized already. It requires VerifySettings to be non-null.
        /// </summary>
        [XmlIgnore]
        public virtual ImplicitNullable<bool> ShowEdges
        {
            get { return this.VerifySettings.ShowEdges; }
            set { this.VerifySettings.ShowEdges = value; }
        }


        /// <summary>
        /// Keeps the skip flag so each Update call only passes the field and its default. The
        /// struct constraint means it only serves ImplicitNullable fields, which is why the string
        /// OpNoValue is handled by hand below.
        /// </summary>
        private class SkippingNonNullValuesUpdater
        {
            private readonly bool skipNonNullValues;
            public SkippingNonNullValuesUpdater(bool skipNonNullValues)
            {
                this.skipNonNullValues = skipNonNullValues;
            }
            /// <summary>
            /// With skipNonNullValues false the field is always overwritten. With true, a field
            /// already holding 3 keeps 3, and a field without a value receives newValue.
            /// </summary>
            public void Update<T>(ref ImplicitNullable<T> value, T newValue) where T : struct
            {
                if (!skipNonNullValues || !value.HasValue)
                {
                    value = newValue;
                }
            }
        }

        /// <summary>
        /// By default, this method will overwrite all ImplicitNullable values with non-null values. 
        /// If skipNonNullValues is true, the method will not change values that are not null.
        /// </summary>
        /// <param name="skipNonNullValues">
        /// True if values should not be overwritten if they were not null before the call, false if this method should behave as constructor.
        /// </param>
        public virtual void SetDefaultValues(bool skipNonNullValues)
        {
            //section: SimulationSettings
            Version = CurrentVersion;

            // One updater for the whole method, so every section follows the same skip rule.
            SkippingNonNullValuesUpdater upd = new SkippingNonNullValuesUpdater(skipNonNullValues);

            //section: VerifySettings
            if (this.VerifySettings == null)
            {
                // Each section object must exist before its fields are passed by ref. Otherwise
                // the first Update on that section would dereference null.
                this.VerifySettings = new VerifySettingsType();
            }

            upd.Update(ref this.VerifySettings.TrueThreadCutting, false);
            upd.Update(ref this.VerifySettings.FastRendering, true);
            upd.Update(ref this.VerifySettings.ReplayCaptureQuality, 2);
            upd.Update(ref this.VerifySettings.ShowEdges, false);
            upd.Update(ref this.VerifySettings.Force5Axis, false);
            upd.Update(ref this.VerifySettings.TurningHolderCut, true);
            upd.Update(ref this.VerifySettings.TurningArborCut, true);
            upd.Update(ref this.VerifySettings.TurningShaftCut, true);
            upd.Update(ref this.VerifySettings.TurningFluteCut, true);
            upd.Update(ref this.VerifySettings.LatheHolderCut, true);
            upd.Update(ref this.VerifySettings.LatheFluteCut, true);
            upd.Update(ref this.VerifySettings.TurningHolderCollCheck, true);
            upd.Update(ref this.VerifySettings.TurningArborCollCheck, false);
            upd.Update(ref this.VerifySettings.TurningShaftCollCheck, false);
            upd.Update(ref this.VerifySettings.TurningFluteCollCheck, true);
            upd.Update(ref this.VerifySettings.LatheHolderCollCheck, true);
            upd.Update(ref this.VerifySettings.LatheFluteCollCheck, true);
            upd.Update(ref this.VerifySettings.PrecisionIndex, 5);
            upd.Update(ref this.VerifySettings.PrecisionFactor, 1.0f);


            /** Backplot Settings Section*************************/

            if (this.BackplotSettings == null)
            {
                // Same null guard as for VerifySettings, for the backplot section.
                this.BackplotSettings = new BackplotSettingsType();
            }
            upd.Update(ref this.BackplotSettings.LineThinkness, 2.5f);
            upd.Update(ref this.BackplotSettings.PointThinkness, 3.5f);
            
            upd.Update(ref this.BackplotSettings.showOperation, OperationShowMode.AllOperations);
            upd.Update(ref this.BackplotSettings.showToolpathSegment, ToolpathSegmentSelection.Follow);
            upd.Update(ref this.BackplotSettings.showToolVectors, false);
            upd.Update(ref this.BackplotSettings.showPoints, false);
            upd.Update(ref this.BackplotSettings.showRapidMoves, true);
            upd.Update(ref this.BackplotSettings.showQuickVerify, false);
            upd.Update(ref this.BackplotSettings.advancedToolpathDisplay, false);
            
            upd.Update(ref this.BackplotSettings.showCompleteFollow, true);
            upd.Update(ref this.BackplotSettings.showCompleteTrace, true);
            // numTrace and numFollow both start at 10.
            upd.Update(ref this.BackplotSettings.numTrace, 10);
            upd.Update(ref this.BackplotSettings.numFollow, 10);

            //section: RenderingSettings
            if (this.RenderingSettings == null)
            {
                // Same null guard as for VerifySettings, for the rendering section.
                this.RenderingSettings = new RenderingSettingsType();
            }

            /** Scene Section***********************************/
            upd.Update(ref this.RenderingSettings.ShowWireframeGeometries, true);

            upd.Update(ref this.RenderingSettings.ShowGnomon, true);
            upd.Update(ref this.RenderingSettings.ShowCoordinateSystem, true);
            upd.Update(ref this.RenderingSettings.autoFocus, ComponentFocus.None);
            upd.Update(ref this.RenderingSettings.Tool, ComponentVisibility.Show);
            // Horizontal gradient from light gray (215,215,215) to white. The cast turns the
            // wrapper returned by GetColor back into a System.Drawing.Color for the gradient
            // constructor.
            upd.Update(ref this.RenderingSettings.Background, new UBVSColorGradient(
                UBVSColorGradientType.Horizontal, Color.FromArgb(215,215,215), (Color)GetColor("White")));

            //section: Holders
            upd.Update(ref this.RenderingSettings.HolderVis, true);
            // GetColor accepts both HTML hex strings like this one and named colors like "White".
            // Milling and lathe holders share this blue, and flutes and inserters share #DDBB00.
            upd.Update(ref this.RenderingSettings.MillingHolderColor, GetColor("#336699"));

            upd.Update(ref this.RenderingSettings.ArborVis, true);
            upd.Update(ref this.RenderingSettings.MillingArborColor, GetColor("#666666"));

            upd.Update(ref this.RenderingSettings.ShaftVis, true);
            upd.Update(ref this.RenderingSettings.MillingShaftColor, GetColor("#999999"));

            upd.Update(ref this.RenderingSettings.FluteVis, true);
            upd.Update(ref this.RenderingSettings.MillingFluteColor, GetColor("#DDBB00"));

            upd.Update(ref this.RenderingSettings.HolderTurningVis, true);
            upd.Update(ref this.RenderingSettings.LatheHolderColor, GetColor("#336699"));

            upd.Update(ref this.RenderingSettings.InserterVis, true);
            upd.Update(ref this.RenderingSettings.LatheInserterColor, GetColor("#DDBB00"));
 

            //section: Stock / Workpiece
            upd.Update(ref this.RenderingSettings.StockVis, ComponentVisibility.Show);
            // Each part visibility is paired with its color. Only the current stock is shown by
            // default; the initial stock and the workpiece start hidden.
            upd.Update(ref this.RenderingSettings.StockColor, GetColor("#F66D6D"));
            upd.Update(ref this.RenderingSettings.InitialStockVis, ComponentVisibility.Hide);
            upd.Update(ref this.RenderingSettings.InitialStockColor, GetColor("Goldenrod"));

            upd.Update(ref this.RenderingSettings.WorkpieceVis, ComponentVisibility.Hide);
            upd.Update(ref this.RenderingSettings.WorkpieceColor, GetColor("#BFBFBF"));
            
            upd.Update(ref this.RenderingSettings.SectionPlaneColor, GetColor("#FF0000"));
            upd.Update(ref this.RenderingSettings.CollisionColor, GetColor("#FF0000"));
             
            // Transparency factors for workpiece, stocks, tools, fixture and machine all default
            // to 0.5.
            upd.Update(ref this.RenderingSettings.WorkpieceAlpha, 0.5f);

            upd.Update(ref this.RenderingSettings.WorkpieceTextureReflectivity, 1.0f);
            upd.Update(ref this.RenderingSettings.WorkpieceTextureVis, true);

            upd.Update(ref this.RenderingSettings.InitialStockAlpha, 0.5f);
            upd.Update(ref this.RenderingSettings.StockAlpha, 0.5f);

            upd.Update(ref this.RenderingSettings.StockTextureReflectivity, 1.0f);
            upd.Update(ref this.RenderingSettings.StockTextureVis, true);

            upd.Update(ref this.RenderingSettings.LatheToolAlpha, 0.5f);
            upd.Update(ref this.RenderingSettings.MillingToolAlpha, 0.5f);

            upd.Update(ref this.RenderingSettings.MillingTextureReflectivity, 1.0f);
            upd.Update(ref this.RenderingSettings.MillingTextureVis, true);

            //section: Fixture
            upd.Update(ref this.RenderingSettings.FixtureVis, ComponentVisibility.Show);
            upd.Update(ref this.RenderingSettings.FixtureVisAlpha, 0.5f);
            upd.Update(ref this.RenderingSettings.FixtureColor, GetColor("#808080"));

            //section: MachineParts
            upd.Update(ref this.RenderingSettings.MachineHousingVis, ComponentVisibility.Show);
            upd.Update(ref this.RenderingSettings.MachineVis, ComponentVisibility.Show);
            upd.Update(ref this.RenderingSettings.MachineVisAlpha, 0.5f);

            
            //section: toolpath
            upd.Update(ref this.RenderingSettings.ToolpathVis, ComponentVisibility.Hide);
            upd.Update(ref this.RenderingSettings.ToolContactPointVis, ComponentVisibility.Hide);

            upd.Update(ref this.RenderingSettings.RapidMoveColor, GetColor("Yellow"));
            upd.Update(ref this.RenderingSettings.LinearFeedMoveColor, GetColor("#0080FF"));                 // (0,128,255)
            upd.Update(ref this.RenderingSettings.LinearFeedMoveColorTCP, GetColor("#F4049B"));              // (244,4,155)
            upd.Update(ref this.RenderingSettings.ClockwiseArcMoveColor, GetColor("#0080FF"));               // (0,128,255)
            upd.Update(ref this.RenderingSettings.CounterClockwiseArcMoveColor, GetColor("#0080FF"));        // (0,128,255)

            upd.Update(ref this.RenderingSettings.backplotlineWidth, 1.0f);
            upd.Update(ref this.RenderingSettings.backplotlineWidthTCP, 1.0f);

            upd.Update(ref this.RenderingSettings.ToolVectorColor, GetColor("Orange"));     
            upd.Update(ref this.RenderingSettings.ToolVectorLength, 1.0);
            upd.Update(ref this.RenderingSettings.toolVectorLineWidth, 1.0f);

            upd.Update(ref this.RenderingSettings.LineWidthScale, 1.0f);
            upd.Update(ref this.RenderingSettings.ViewportTopMarginForLabels, 0);
            upd.Update(ref this.RenderingSettings.ViewportBottomMarginForLabels, 0);
            upd.Update(ref this.RenderingSettings.ViewportRightMarginForLabels, 0);
            upd.Update(ref this.RenderingSettings.ViewportLeftMarginForLabels, 0);

            upd.Update(ref this.RenderingSettings.UseReceivedColors, true);
            // The texture-availability flags are XmlIgnore fields, so after reading XML they hold
            // only what this method assigns.
            upd.Update(ref this.RenderingSettings.IsStockTextureAvailable, false);
            upd.Update(ref this.RenderingSettings.IsToolTextureAvailable, false);
            upd.Update(ref this.RenderingSettings.IsWorkpieceTextureAvailable, false);

            upd.Update(ref this.RenderingSettings.UseDashedLinesForNotCollisionCheckedMoves, true);

            // SmartMeasureVisibility values are combined as bit flags, so six measure kinds are
            // enabled together.
            upd.Update(ref this.RenderingSettings.SmartMeasureVisibilities, SmartMeasureVisibility.ArcRadiusAndCurvature|SmartMeasureVisibility.Thickness | SmartMeasureVisibility.Depth | SmartMeasureVisibility.Clearance | SmartMeasureVisibility.Corner | SmartMeasureVisibility.Distance);
            upd.Update(ref this.RenderingSettings.SmartMeasureFontSize, 8);
            // The explicit conversion wraps the font name in StringSettingsWrapper, which meets
            // the helper's struct constraint where a plain string would not.
            upd.Update(ref this.RenderingSettings.SmartMeasureFont, (StringSettingsWrapper)"Lucida Sans Typewriter");

            /** Interpolation setting **/
            if(this.InterpolationSettings == null)
            {
                // Same null guard as for VerifySettings, for the interpolation section.
                this.InterpolationSettings = new InterpolationSettingsType();
            }
            upd.Update(ref this.InterpolationSettings.Type, InterpolationType.Endpoints);
            upd.Update(ref this.InterpolationSettings.MaxSegmentLength, 0.04f);

            /** Stop conidtions **/
            if (this.StopConditions == null)
            {
                // Same null guard as for VerifySettings, for the stop conditions.
                this.StopConditions = new SimulationConditionsType();
            }
            upd.Update(ref this.StopConditions.Enabled, false);
            upd.Update(ref this.StopConditions.OperationChange, false);
            upd.Update(ref this.StopConditions.ToolChange, false);
            upd.Update(ref this.StopConditions.Collision, false);
            upd.Update(ref this.StopConditions.ToolInspection, false);
            upd.Update(ref this.StopConditions.PartHandling, false);
            upd.Update(ref this.StopConditions.CheckOpNoValue, false);
            upd.Update(ref this.StopConditions.CheckToolNoValue, false);
            upd.Update(ref this.StopConditions.CheckChangeXValue, false);
            upd.Update(ref this.StopConditions.CheckChangeYValue, false);
            upd.Update(ref this.StopConditions.CheckChangeZValue, false);
            upd.Update(ref this.StopConditions.CheckChangeXDelta, false);
            upd.Update(ref this.StopConditions.CheckChangeYDelta, false);
            upd.Update(ref this.StopConditions.CheckChangeZDelta, false);
            upd.Update(ref this.StopConditions.MoveBreakpoint, false);
            upd.Update(ref this.StopConditions.ChangeStep, false);

            upd.Update(ref this.StopConditions.ChangeXValue, 0.0);
            upd.Update(ref this.StopConditions.ChangeYValue, 0.0);
            upd.Update(ref this.StopConditions.ChangeZValue, 0.0);
            // Per the field's note the stored index is changeStepValue+1, so 1 corresponds to
            // changeStepValue 0.
            upd.Update(ref this.StopConditions.ChangeStepOneBasedValue, 1);
            upd.Update(ref this.StopConditions.ToolNoValue, 0);
            // OpNoValue is a plain string, so the updater cannot take it. Its skip rule is
            // repeated inline, with null counting as no value.
            if (!skipNonNullValues || this.StopConditions.OpNoValue == null)
            {
                this.StopConditions.OpNoValue = "0";
            }

            upd.Update(ref this.StopConditions.XValueExactMatchOnly, true);
            upd.Update(ref this.StopConditions.YValueExactMatchOnly, true);
            upd.Update(ref this.StopConditions.ZValueExactMatchOnly, true);

            /** Auto Bookmark conditions **/
            if (this.AutoBookmarkConditions == null)
            {
                // Auto-bookmark conditions use the same type and the same defaults as the stop
                // conditions.
                this.AutoBookmarkConditions = new SimulationConditionsType();
            }
            upd.Update(ref this.AutoBookmarkConditions.Enabled, false);
            upd.Update(ref this.AutoBookmarkConditions.OperationChange, false);
            upd.Update(ref this.AutoBookmarkConditions.ToolChange, false);
            upd.Update(ref this.AutoBookmarkConditions.Collision, false);
            upd.Update(ref this.AutoBookmarkConditions.ToolInspection, false);
            upd.Update(ref this.AutoBookmarkConditions.PartHandling, false);
            upd.Update(ref this.AutoBookmarkConditions.CheckOpNoValue, false);
            upd.Update(ref this.AutoBookmarkConditions.CheckToolNoValue, false);
            upd.Update(ref this.AutoBookmarkConditions.CheckChangeXValue, false);
            upd.Update(ref this.AutoBookmarkConditions.CheckChangeYValue, false);
            upd.Update(ref this.AutoBookmarkConditions.CheckChangeZValue, false);
            upd.Update(ref this.AutoBookmarkConditions.CheckChangeXDelta, false);
            upd.Update(ref this.AutoBookmarkConditions.CheckChangeYDelta, false);
            upd.Update(ref this.AutoBookmarkConditions.CheckChangeZDelta, false);
            // Like StopConditions, MoveBreakpoint gets a default here.
            upd.Update(ref this.AutoBookmarkConditions.MoveBreakpoint, false);
            upd.Update(ref this.AutoBookmarkConditions.ChangeStep, false);

            upd.Update(ref this.AutoBookmarkConditions.ChangeXValue, 0.0);
            upd.Update(ref this.AutoBookmarkConditions.ChangeYValue, 0.0);
            upd.Update(ref this.AutoBookmarkConditions.ChangeZValue, 0.0);
            upd.Update(ref this.AutoBookmarkConditions.ChangeStepOneBasedValue, 1);
            upd.Update(ref this.AutoBookmarkConditions.ToolNoValue, 0);
            // Same inline handling of the string OpNoValue as for StopConditions.
            if (!skipNonNullValues || this.AutoBookmarkConditions.OpNoValue == null)
            {
                this.AutoBookmarkConditions.OpNoValue = "0";
            }
            upd.Update(ref this.AutoBookmarkConditions.XValueExactMatchOnly, true);
            upd.Update(ref this.AutoBookmarkConditions.YValueExactMatchOnly, true);
            upd.Update(ref this.AutoBookmarkConditions.ZValueExactMatchOnly, true);

            if (this.Tolerances == null)
            {
                // Same null guard as for VerifySettings, for the tolerances.
                this.Tolerances = new TolerancesSet();
            }
            // The double literal 0.006 is cast to float, which gives the same value as 0.006f.
            upd.Update(ref this.Tolerances.CollisionTolerance, (float)0.006);
            upd.Update(ref this.Tolerances.ProximityAlertTolerance, 0.03f);

            // Order matters: CollisionTolerance is set first and always has a value here. On a new
            // instance cutting and holder collision tolerance both become 0.006. With
            // skipNonNullValues true, a stored CollisionTolerance of 0.01 and no CuttingTolerance
            // gives a CuttingTolerance of 0.01.
            upd.Update(ref this.Tolerances.CuttingTolerance, (float)this.Tolerances.CollisionTolerance);
            upd.Update(ref this.Tolerances.HolderCollisionTolerance, (float)this.Tolerances.CollisionTolerance);
        }

        /// <summary>
        /// ColorTranslator.FromHtml parses "#RRGGBB" strings and known color names and throws for
        /// text it cannot parse. The result is wrapped in DrawingColorWrapper.
        /// </summary>
        private static DrawingColorWrapper GetColor(string hexString)
        {
            return (DrawingColorWrapper)ColorTranslator.FromHtml(hexString);
        }

    }

    /// <summary>
    /// Carries the changed settings categories to event handlers. The value is set once in the
    /// constructor and is read-only afterwards.
    /// </summary>
    public class SimulationSettingsChangedEventArgs : EventArgs
    {
        public SimulationSettingsChangedEventArgs(SettingsCategoryFlags modifiedCategories)
        {
            this.ModifiedCategories = modifiedCategories;
        }
        public SettingsCategoryFlags ModifiedCategories { get; }
    }


}
