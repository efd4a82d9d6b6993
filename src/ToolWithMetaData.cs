using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace MeldeRix
{
    /// <summary>
    /// A tool that includes the tooling module tool, the derived tools and metadata about the tool.
    /// </summary>
    public class ToolWithMetaData : ITool, IDisposable
    {
        // to detect redundant calls to get the bounding box
        private BoundingBoxf bbox;
        /// <summary>
        /// Makes repeated Dispose calls, and the finalizer after an explicit Dispose, do nothing.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Stays null until the first AddBlockDrillTool. Dispose uses null here to decide whether
        /// to dispose the drills' ToolInfo objects or this instance's own ToolInfo.
        /// </summary>
        private Dictionary<int, BlockDrillTool> blockDrillTools;

        /// <summary>
        /// Initialize the instance and set the <see cref="ToolProfile"/>
        /// </summary>
        /// <param name="id">The id used by NC code</param>
        /// <param name="tool">The tool</param>
        /// <param name="toolInfo">The tool info</param>
        public ToolWithMetaData(int id, Tool tool, ToolInfo toolInfo)
        {
            ToolId = id;
            aTool = tool;
            ToolInfo = toolInfo;
            // Only ExtrudedTool maps to Broach, and every other tool maps to Milling. Wire and
            // BlockDrill must be assigned through the setter or the other constructor.
            Type = (tool is ExtrudedTool) ? UBVSToolType.Broach : UBVSToolType.Milling;
            {
                // Diameters stay 0 unless the tool is of the matching subtype.
                if (tool is WireTool wire)
                {
                    WireDiameter = (float)wire.GetWireDiameter();
                }
                if (tool is RevolvedTool revolved)
                {
                    ToolDiameter = (float)revolved.GetToolDiameter();
                }
            }
        }

        /// <summary>
        /// Initializes a <see cref="ToolWithMetaData"/> for a <see cref="UBVSToolType.BlockDrill"/> tool without an underlying <see cref="Tool"/>.
        /// </summary>
        /// <param name="id">The id used by NC code</param>
        /// <param name="toolInfo">The tool info</param>
        public ToolWithMetaData(int id, ToolInfo toolInfo)
        {
            ToolId = id;
            this.aTool = null;
            ToolInfo = toolInfo;
            Type = UBVSToolType.BlockDrill;
        }

        /// <summary>
        /// Gets or sets the name of the tool as defined by the tool provider.
        /// </summary>
        public string ToolName { get; set; }
        /// <summary>
        /// Gets the tool ID.
        /// </summary>
        public int ToolId { get; }
        /// <summary>
        /// Gets or sets the type of the tool.
        /// </summary>
        public UBVSToolType Type { get; set; }
        /// <summary>
        /// Gets or sets the wire diameter.
        /// </summary>
        public float WireDiameter { get; set; }
        /// <summary>
        /// Gets or sets the tool diameter in millimeters.
        /// </summary>
        public float ToolDiameter { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the lower wire holder in simulation.
        /// </summary>
        public bool UseWireLowerHolder { get; set; }
        /// <summary>
        /// Gets or sets the STREAM name of the tool.
        /// </summary>
        public string StreamName { get; set; }
        /// <summary>
        /// Gets the tool info.
        /// </summary>
        public ToolInfo ToolInfo { get; }
        /// <summary>
        /// Gets a value indicating whether the <see cref="ToolProfile"/> is empty.
        /// </summary>
        public bool ToolProfileIsEmpty => ToolProfile?.IsEmpty ?? true;
        /// <summary>
        /// Gets or sets the holder tool for block drilltools. Only calculated on demand.
        /// </summary>
        public Tool BlockDrillHolder { get; set; }
        /// <summary>
        /// Z translation of disabled <see cref="BlockDrillTool"/>s, to move them outside of the holder
        /// </summary>
        public float DisabledDrillZOffset { get; set; }
        /// <summary>
        /// Z translation of the holder used by <see cref="UBVSToolType.BlockDrill"/> tools
        /// </summary>
        public float BlockDrillHolderZOffset { get; set; }
        /// <summary>
        /// Gets the mapping of indexes to drilltools for a block drill tool
        /// </summary>
        public ReadOnlyDictionary<int, BlockDrillTool> BlockDrillTools => new ReadOnlyDictionary<int, BlockDrillTool>(blockDrillTools ?? new Dictionary<int, BlockDrillTool>());
        /// <summary>
        /// The added tool at the specified id. 
        /// </summary>
        /// <param name="index">the position to store this tool at</param>
        /// <param name="drillTool">the tool</param>
        public void AddBlockDrillTool(int index, BlockDrillTool drillTool)
        {
            if (blockDrillTools == null)
            {
                blockDrillTools = new Dictionary<int, BlockDrillTool>();
            }
            // Dictionary.Add throws ArgumentException if the index is already used.
            blockDrillTools.Add(index, drillTool);
        }
        /// <summary>
        /// Gets the tool from the ToolingModule. <b>Only cutting ToolPart.</b>
        /// </summary>
        public Tool aTool { get; }
        /// <summary>
        /// Gets or sets the tool with the complete profile for visualization.
        /// </summary>
        public Optional<Tool> visual3DTool { get; set; }
        /// <summary>
        /// Gets or sets the holder tool.
        /// </summary>
        public Tool HolderTool { get; set; }

        /// <summary>
        /// Gets the tool profile without the holder in the xz-plane
        /// </summary>
        public Contour2df ToolProfile => (Contour2df)this.ToolInfo.ToolProfile;
        /// <summary>
        /// Gets the holder profile in the xz-plane
        /// </summary>
        public Contour2df HolderProfile => (Contour2df)this.ToolInfo.HolderProfile;

        /// <summary>
        /// Gets the bounding box. This currently includes the holder and <see cref="UBVSToolType.BlockDrill"/> drills.
        /// </summary>
        /// <returns>The encapsuling boundingbox</returns>
        public BoundingBoxf GetBoundingBox()
        {
            // Computed once and then reused, so drills, offsets or holders changed after the first
            // call are not reflected. A null result is computed again on the next call.
            if (bbox == null)
            {
                bbox = ComputeBoundingBox();
            }
            return bbox;
        }

        /// <summary>
        /// Explicit implementation exposes the same ToolInfo as ToolInfoBase to ITool callers.
        /// </summary>
        ToolInfoBase ITool.ToolInfo => ToolInfo;

        private BoundingBoxf ComputeBoundingBox()
        {
            if (this.Type == UBVSToolType.BlockDrill)
            {
                // BlockDrillHolder must be set before the first call. Only its holder part is
                // included.
                BoundingBoxf holderBbox = this.BlockDrillHolder.GetToolPartBoundingBox(ToolPartFlags.Holder).Cast();
                return BoundingBoxf.ComputeOverall(new BoundingBoxf[] { holderBbox, ComputeBlockDrillDrillsBoundingBox() });
            }
            else
            {
                // Wire tools include only the holder part. Every other non-BlockDrill type
                // includes the holder and the upper and lower tool parts.
                ToolPartFlags partsToInclude = this.Type == UBVSToolType.Wire ? ToolPartFlags.Holder : (ToolPartFlags.Holder | ToolPartFlags.UpperTool | ToolPartFlags.LowerTool);
                return aTool.GetToolPartBoundingBox(partsToInclude)?.Cast();
            }
        }

        private BoundingBoxf ComputeBlockDrillDrillsBoundingBox()
        {
            BoundingBoxCalculator calc = new BoundingBoxCalculator();
            foreach (var drillTool in this.BlockDrillTools)
            {
                // Drill offsets move each box in X and Y only; for example a drill box spanning X
                // -5..5 with Offset.X 20 spans X 15..25.
                BoundingBoxf enabledBbox = drillTool.Value.Tool.GetToolPartBoundingBox(ToolPartFlags.Holder | ToolPartFlags.UpperTool | ToolPartFlags.LowerTool).Cast();
                enabledBbox.LowerLeft.X += drillTool.Value.Offset.X;
                enabledBbox.LowerLeft.Y += drillTool.Value.Offset.Y;
                enabledBbox.UpperRight.X += drillTool.Value.Offset.X;
                enabledBbox.UpperRight.Y += drillTool.Value.Offset.Y;
                // Each drill is counted both in its enabled position and shifted by
                // DisabledDrillZOffset, so the box covers the drill either way. For example Z
                // 0..40 with an offset of 30 gives a second box at Z 30..70 and a union of Z
                // 0..70.
                BoundingBoxf disabledBbox = enabledBbox.Clone();
                disabledBbox.LowerLeft.Z += DisabledDrillZOffset;
                disabledBbox.UpperRight.Z += DisabledDrillZOffset;
                calc.Add(enabledBbox);
                calc.Add(disabledBbox);
            }
            return calc.BoundingBox;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Owned objects are released only on an explicit Dispose. The finalizer path only
                // sets the flag, since those objects may already have been finalized.
                if (disposing)
                {
                    this.aTool?.Dispose();
                    if (this.visual3DTool.HasValue)
                    {
                        this.visual3DTool.Value.Dispose();
                    }
                    if (blockDrillTools != null)
                    {
                        // Each drill owns its Tool and ToolInfo, so both are released with this
                        // instance.
                        foreach (BlockDrillTool tool in blockDrillTools.Values)
                        {
                            tool.Tool.Dispose();
                            tool.ToolInfo.Dispose();
                        }
                    }
                    else
                    {
                        this.ToolInfo.Dispose();
                    }
                    this.HolderTool?.Dispose();
                    this.BlockDrillHolder?.Dispose();
                }
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            // The finalizer has nothing left to do once Dispose has run.
            GC.SuppressFinalize(this);
        }

        ~ToolWithMetaData()
        {
            Dispose(disposing: false);
        }
    }
}
