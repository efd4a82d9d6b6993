using MeldeRix.AbstractRendering;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using MeldeRix.Util.Profiling;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace MeldeRix
{
    /// <summary>
    /// This wraps one engine Verification and forwards calls, mostly inside a profiler scope. Every
    /// member except the constructor and Dispose needs InitializeVerifier to have run first.
    /// </summary>
    public class WelrivikVerification : SimStreamRefineNotifier, IDisposable
    {
        public event EventHandler RedrawNeeded;

        private bool disposed = false;
        public SimStreamAbstractRenderer myAbstractRenderer;
        public SimStreamLabelHandler myLabelHandler = null;
        private const int COMP_TOLERANCES = 9;
        private const int COMP_COLORS = 10;
        /// <summary>
        /// Ten RGB rows with components in 0..1, read by row index in SetComparisonColorScheme. The
        /// row order decides which colour lands on which deviation breakpoint, so reordering rows
        /// recolours the scheme.
        /// </summary>
        private static readonly float[,] colorComparison =
                new float[,]{   {0.4f,0.0f,0.0f},
                                {0.8f,0.0f,0.0f},
                                {1.0f,0.6f,0.0f},
                                {1.0f,1.0f,0.0f},
                                {0.0f,0.8f,0.0f},
                                {0.0f,0.8f,0.0f},
                                {0.0f,1.0f,1.0f},
                                {0.0f,0.6f,1.0f},
                                {0.2f,0.2f,1.0f},
                                {0.0f,0.0f,0.6f} };

        private float? precisionCache;

        private Meshf targetMesh = null;
        private bool isManualRefine;
        private readonly LatheComponents m_stockComp;

        public WelrivikVerification(LatheComponents stockComp)
        {
            // This is kept for GetComponentId only and is not passed to the engine.
            m_stockComp = stockComp;
            HasAdditiveMesh = false;
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~WelrivikVerification()
        {
            Dispose(false);
        }

        /// <summary>
        /// Worker for disposal of resources.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Repeated calls are no-ops once disposed is set.
            if(disposed)
                return;

            // Managed objects are released only on an explicit Dispose. The finalizer path does
            // not touch them and only logs those still held.
            if(disposing)
            {
                if(InternalVerifier != null)
                {
                    // Handlers come off before the engine is disposed, so no refine event reaches
                    // this object during or after teardown.
                    InternalVerifier.RefineRedrawNeeded -= Verifier_RefineRedrawNeeded;
                    InternalVerifier.RefineStarted -= Verifier_RefineStarted;
                    InternalVerifier.RefineCompleted -= Verifier_RefineCompleted;
                    InternalVerifier.RefineAborted -= Verifier_RefineAborted;
                    InternalVerifier.RefineProgress -= Verifier_RefineProgress;
                    InternalVerifier.Dispose();
                }
                if(myLabelHandler != null)
                {
                    myLabelHandler.Dispose();
                    myLabelHandler = null;
                }
                if(myAbstractRenderer != null)
                {
                    myAbstractRenderer.Dispose();
                    myAbstractRenderer = null;
                }
            }
            if(myLabelHandler != null)
                DebugWin.WriteLine("LabelHandler was not disposed properly");
            if(myAbstractRenderer != null)
                DebugWin.WriteLine("AbstractRenderer was not disposed properly");

            disposed = true;
        }

        /// <summary>
        /// Disposes of unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is skipped, so the "not disposed properly"
            // messages appear only when Dispose was never called.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the position, normal and deviation at the current 3D slct. position  
        /// </summary>
        public bool SelectSufaceInfo3d(Vectorf position, ref Vectorf vertex, ref Vectorf normal, ref float? moveID, ref float? deviation, ref int? partID, ref int? toolID, ref bool? hasValidMove, ref bool? colliding, ref int? targetID, ref bool? deviationValid, ref bool? partIDValid, float maxAllowedDistance)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.SelectSurfaceInfo3d(position, out vertex, out normal, out moveID, out deviation, out partID, out toolID, out hasValidMove, out colliding, out targetID, out deviationValid, out partIDValid, maxAllowedDistance);
        }

        #region Wraped Verifier Properties

        /// <summary>
        /// The verifier.
        /// </summary>
        public Verification InternalVerifier { get; private set; }


        public WorkpieceRepresentation DataModel
        {
            get { return InternalVerifier.DataModel; }
            set { InternalVerifier.DataModel = value; }
        }

        public VerifierSelectionMode SelectionMode
        {
            get { return InternalVerifier.SelectionMode; }
            set { InternalVerifier.SelectionMode = value; }
        }

        public bool ToolVisibility
        {
            get { return InternalVerifier.ToolVisibility; }
            set { InternalVerifier.ToolVisibility = value; }
        }

        public float Precision
        {
            get
            {
                using(InstalledProfiler.EnterScope("WelrivikVerification"))
                {
                    // The first read caches the engine value, and only the setter below refreshes
                    // the cache. A value written directly to InternalVerifier.Precision is not
                    // seen here until this setter runs.
                    if (!precisionCache.HasValue)
                        precisionCache = InternalVerifier.Precision;
                    return precisionCache.Value;
                }
            }
            set
            {
                using(InstalledProfiler.EnterScope("WelrivikVerification"))
                {
                    InternalVerifier.Precision = value;
                    precisionCache = value;
                }
            }
        }

        public float MoveID
        {
            get { return InternalVerifier.MoveID; }
            set { InternalVerifier.MoveID = value; }
        }

        public bool RapidMode
        {
            get { return InternalVerifier.RapidMode; }
            set { InternalVerifier.RapidMode = value; }
        }

        public Color MeshColor
        {
            get { return InternalVerifier.MeshColor; }
            set { InternalVerifier.MeshColor = value; }
        }

        public int MeshQuality
        {
            get { return InternalVerifier.MeshQuality; }
            set { InternalVerifier.MeshQuality = value; }
        }

        public int Operation
        {
            get { return InternalVerifier.Operation; }
            set { InternalVerifier.Operation = value; }
        }

        public VerifierStockSpindleMode StockSpindleMode
        {
            get { return InternalVerifier.StockSpindleMode; }
            set { InternalVerifier.StockSpindleMode = value; }
        }

        public int CurrentCutTool
        {
            get { return InternalVerifier.CurrentCutTool; }
            set { InternalVerifier.CurrentCutTool = value; }
        }

        /// <summary>
        /// This is set true only by AdjustMeshForAdditive. The constructor, SetMesh and
        /// AdjustBackMeshFromAdditive set it false.
        /// </summary>
        public bool HasAdditiveMesh { get; set; }

        public VerifierToolBehavior ToolBehavior
        {
            get { return InternalVerifier.ToolBehavior; }
            set { InternalVerifier.ToolBehavior = value; }
        }

        public VerifierRenderOptions RenderOptions
        {
            get { return GetRenderOptions(); }
            set { SetRenderOptions(ref value); }
        }

        public float CuttingTolerance
        {
            get { return this.InternalVerifier.CuttingTolerance; }
            set { this.InternalVerifier.CuttingTolerance = value; }
        }

        public float CollisionTolerance
        {
            get { return this.InternalVerifier.CollisionTolerance; }
            set { this.InternalVerifier.CollisionTolerance = value; }
        }

        public float HolderCollisionTolerance
        {
            get { return this.InternalVerifier.HolderCollisionTolerance; }
            set { this.InternalVerifier.HolderCollisionTolerance = value; }
        }

        public float SafetyDistance
        {
            get { return this.InternalVerifier.SafetyDistance; }
            set { this.InternalVerifier.SafetyDistance = value; }
        }

        public float DeviationOffset
        {
            get { return this.InternalVerifier.DeviationOffset; }
            set { this.InternalVerifier.DeviationOffset = value; }
        }

        public int TrianglesDrawn => this.InternalVerifier.TrianglesDrawn;

        public bool CollidingChunksEnabled
        {
            get { return this.InternalVerifier.CollidingChunksEnabled; }
            set { this.InternalVerifier.CollidingChunksEnabled = value; }
        }

        public VerifierExperimentalMethods ExperimentalMethods => this.InternalVerifier.ExperimentalMethods;

        #endregion
        public Meshf GetOriginalStockMesh()
        {
            return this.InternalVerifier.GetOriginalStockMesh();
        }

        public void InitializeVerifier()
        {
            bool success = false;
            // This retries constructing the engine until one succeeds, logging each failure's
            // message. The call does not return while construction keeps throwing.
            while (!success)
            {
                try
                {
                    InternalVerifier = new Verification(true);
                    success = true;
                }
                catch (Exception ex)
                {
                    DebugWin.WriteLine(ex.Message);
                }
            }

            // These five subscriptions are removed one for one in Dispose(bool). Any handler added
            // here must also be removed there, or the engine keeps calling into a disposed
            // wrapper.
            InternalVerifier.RefineRedrawNeeded += Verifier_RefineRedrawNeeded;
            InternalVerifier.RefineStarted += Verifier_RefineStarted;
            InternalVerifier.RefineCompleted += Verifier_RefineCompleted;
            InternalVerifier.RefineAborted += Verifier_RefineAborted;
            InternalVerifier.RefineProgress += Verifier_RefineProgress;

            // The settings are read, changed and written back. The assignment is what hands the
            // change to the engine, so keep the write-back after the edit.
            VerifierExperimentalSettings vSettings = InternalVerifier.ExperimentalSettings;
            vSettings.FastMeshDecimation = false;
            InternalVerifier.ExperimentalSettings = vSettings;
        }

        public void MakeGougeExcessLabels(bool showit)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                // Gouge uses -Precision and excess uses +Precision, so the labels mark deviations
                // beyond one precision step on either side.
                SetGougeThreshold(-Precision);
                SetExcessThreshold(Precision);

                // myLabelHandler is a public field that starts as null and is cleared on Dispose.
                // It must be assigned before this call.
                myLabelHandler.SetShowGougeLabels(showit);
                myLabelHandler.SetShowExcessLabels(showit);
            }
        }

        public LatheComponents GetComponentId()
        {
            return m_stockComp;
        }

        /// <summary>
        /// Reset the verification. Cut toolstates and select initialization frame.
        /// </summary>
        public void Reset()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                this.InternalVerifier.Reset();
        }

        /// <summary>
        /// Reset the verification. Restore the stock set for the last setmesh call.
        /// </summary>
        public void ResetToInitialStock()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                this.InternalVerifier.ResetToInitialStock();
        }

        /// <summary>
        /// Special optimized redraw which only affects the current section plane. 
        /// The main intention is to enable a preview of section positions without causing a full refine event.
        /// Can be called for each mouse move during a drag-and-drop of the section plain.
        /// </summary>
        public void ForceRedraw()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.ForceRedraw();
        }

        /// <summary>
        /// Enable or disable the internal timer for automatic refine.
        /// </summary>
        /// <param name="milliseconds">timer interval</param>
        public void StartAutoRefine(int milliseconds)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.StartAutoRefine(milliseconds);
        }

        /// <summary>
        /// Update the layout of the refine boxes when using auto-refine.
        /// </summary>
        /// <param name="layout">New layout of refine boxes.</param>
        public void UpdateAutoRefineLayout(List<RefineBox> layout)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.UpdateAutoRefineLayout(layout);
        }

        /// <summary>
        /// Creates a stock, represented by the bounding box argument. 
        /// </summary>
        /// <param name="cube"></param>
        public void SetStockCube(BoundingBoxf cube)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                this.InternalVerifier.SetStockCube(cube);
        }

        /// <summary>
        /// Previous stock will be erased and cutting is disabled. Does not remove attached tools..
        /// </summary>
        public void ClearStock()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                this.InternalVerifier.ClearStock();
        }

        /// <summary>
        /// Returns true if verifier has stock set.
        /// </summary>
        /// <returns>True if the verifier has a stock.</returns>
        public bool HasStock()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return this.InternalVerifier.HasStock;
        }

        public bool CanSetStock(BoundingBoxf stockBB)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return this.InternalVerifier.CanSetStock(stockBB.LowerLeft, stockBB.UpperRight);
        }

        /// <summary>
        /// Enables optimization for freeing memory on tool change.
        /// </summary>
        /// <param name="flag">Enable or disable setting.</param>
        public void EnableFreeMemoryOnToolChangeOptimization(bool flag)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                VerifierExperimentalSettings expSettings = this.InternalVerifier.ExperimentalSettings;
                expSettings.FreeMemoryOnToolChange = flag;
                this.InternalVerifier.ExperimentalSettings = expSettings;
            }
        }

        /// <summary>
        /// Enables or disables GPU simulation. Currently defaults to fastest pseudo-cutting available without an error.
        /// </summary>
        /// <param name="flag">Enables the use of GPU when applicable</param>
        /// <param name="gpuOnly">Run deviation, colliding, and surface removal all on GPU?</param>
        /// Run sim on GPU if: flag is true (we are allowed to run on GPU). HasStock is true, and DataModel is FastChunk with VHV usable.
        public void EnableGPUSimulation(bool flag, bool gpuOnly)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                // GPU mode is chosen only at call time. It needs flag, a stock already set and the
                // FastChunkWithVHV data model, so calling this before setting stock or data model
                // leaves CpuSim in place.
                if(flag && this.InternalVerifier.HasStock && this.InternalVerifier.DataModel == WorkpieceRepresentation.FastChunkWithVHV)
                {
                    // gpuOnly true selects GpuSimOnly, and false selects GpuSimAndRemoval.
                    if(gpuOnly)
                        this.InternalVerifier.GpuMode = VerifierGpuMode.GpuSimOnly;
                    else //Default case
                        this.InternalVerifier.GpuMode = VerifierGpuMode.GpuSimAndRemoval;
                }
                else
                    this.InternalVerifier.GpuMode = VerifierGpuMode.CpuSim;
            }
        }

        public VerificationResult GetVerificationResult()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return this.InternalVerifier.GetVerificationResult();
        }

        public VerifierGpuSimSupport GetGpuSimSupport()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return this.InternalVerifier.GpuSimSupport;
        }

        public void SimulateBufferedCuts()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.SimulateBufferedCuts();
        }

        public List<BufferedResult> GetBufferedVerificationResults()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.GetBufferedVerificationResults();
        }

        public void OnSimulationEnded()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.OnSimulationEnded();
        }

        public void OnSimulationStopped()
        {
            using(InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.OnSimulationStopped();
        }

        public void Render(InteropAbstractRendererBase pRenderer)
        {
            InternalVerifier.Render(pRenderer);
        }

        public Meshf GetMesh(string fileName, float tolerance)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.GetMesh(fileName, tolerance);
        }

        public List<GougeReport> GetGougeList()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.GetGougeList();
        }

        public List<GougeReport> GetExcessList()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.GetExcessList();
        }

        /// <summary>
        /// Sets a new color scheme for the comparison deviation mode with a configurable negative and positive
        /// tolerance.
        /// </summary>
        /// <param name="negTolerance">The value of the negative tolerance.</param>
        /// <param name="posTolerance">The value of the positive tolerance.</param>
        /// <param name="offset">An optional offset that shifts the color scheme towards positive or negative.</param>
        public void SetComparisonColorScheme(float negTolerance, float posTolerance, float offset)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                ColorScheme scheme = InternalVerifier.GetColorScheme(WorkpieceDrawMode.ComparisonDeviation);
                // Clearing first means the scheme holds only the nine breakpoints added below.
                scheme.Clear();

                //Calculate the per color steps for above and below tolerance.
                float aSlope = -negTolerance * 2 / COMP_COLORS;
                float bSlope = posTolerance * 2 / COMP_COLORS;

                //Add colors for below the comparison tolerance.
                for(int i = 0; i < COMP_TOLERANCES / 2; i++)
                {
                    // COMP_TOLERANCES / 2 is 4 by integer division, so rows 0 to 3 set the
                    // breakpoints below offset at offset + negTolerance * (4 - i) / 5. With
                    // negTolerance -0.5 and offset 0 they are -0.4, -0.3, -0.2 and -0.1.
                    scheme.Add(offset + aSlope * (i - 4), colorComparison[i, 0], colorComparison[i, 1], colorComparison[i, 2]);
                }

                //Add colors for above the comparison tolerance.
                for(int i = COMP_TOLERANCES / 2 + 1; i < COMP_COLORS; i++)
                {
                    // Rows 5 to 9 set the breakpoints at offset + posTolerance * (i - 4) / 5. With
                    // posTolerance 0.5 and offset 0 they are 0.1, 0.2, 0.3, 0.4 and 0.5. Neither
                    // loop adds row 4 of colorComparison.
                    scheme.Add(offset + bSlope * (i - COMP_TOLERANCES / 2), colorComparison[i, 0], colorComparison[i, 1], colorComparison[i, 2]);
                }

                // The offset is also stored on the engine so deviation display is shifted by the
                // same amount as the breakpoints.
                InternalVerifier.DeviationOffset = offset;
            }
        }

        /// <summary>
        /// Schedule a section to be cut.
        /// </summary>
        /// This should get called multiple times before SimulateBufferedCuts is called.
        /// This allows multiple sections to be scheduled and then simulated at once for better performance
        public bool BufferedCut(Frame startFrame, Frame endFrame)
        {
            // true only queues the cut, and the stock changes when SimulateBufferedCuts runs. Cut
            // passes false to simulate at once.
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.Cut(startFrame, endFrame, true);
        }

        public bool BufferedThreadCut(Frame startFrame, Frame endFrame, float pitch, float offset, bool trueHelix)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.ThreadCut(startFrame, endFrame, pitch, offset, trueHelix, true);
        }

        public bool BufferThreadMove(Frame startFrame, Frame endFrame, float startSpindleAngle, float endSpindleAngle, bool trueHelix)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                // Spindle angles arrive in degrees and are converted to radians, e.g. 180 becomes
                // about 3.1416.
                float d2r = (float) (Math.PI / 180.0);

                VerifierThreadMove threadMove = new VerifierThreadMove(startFrame, endFrame, startSpindleAngle * d2r, endSpindleAngle * d2r, trueHelix);
                
                // true buffers the move until SimulateBufferedCuts runs, as with the other
                // Buffered methods.
                return InternalVerifier.SimulateMove(threadMove, true); 
            }
        }

        public bool BufferedCircularSweepCut(Frame startFrame, Vectorf circleCenter, Vectorf circlePlaneNormal, float sweepAngle, float heightChange, float radiusChange)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.CircularSweepCut(startFrame, sweepAngle, circleCenter, circlePlaneNormal, heightChange, radiusChange, true);
        }

        /// <summary>
        /// Will cut along an specific Frame path using current cutting tool.
        /// </summary>
        /// <param name="startFrame">The start frame defining tool position as well as orientation
        /// and rotation axis, none linear axes modeled as a rotational.</param>
        /// <param name="endFrame">End frame containing tool position and rotation axis info at
        /// end of move.</param>
        public bool Cut(Frame startFrame, Frame endFrame)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.Cut(startFrame, endFrame, false);
        }

        public bool ThreadCut(Frame startFrame, Frame endFrame, float pitch, float offset, bool trueHelix)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.ThreadCut(startFrame, endFrame, pitch, offset, trueHelix, false);
        }

        public bool CircularSweepCut(Frame startFrame, Vectorf circleCenter, Vectorf circlePlaneNormal, float sweepAngle, float heightChange, float radiusChange)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.CircularSweepCut(startFrame, sweepAngle, circleCenter, circlePlaneNormal, heightChange, radiusChange, false);
        }

        /// <summary>
        /// Will create a stock of the given Mesh. All cutts and rapids modifies Mesh stock until a new stock is applied or Clearstock is called. 
        /// </summary>
        /// <param name="mesh">The Mesh to be used as stock.</param>
        /// <param name="tolerance">Tolerance of the grid that will approximate the Mesh circle.</param>
        public void SetMesh(Meshf mesh, float tolerance)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                InternalVerifier.SetStockMesh(mesh, tolerance);
                // A plain stock replaces any additive adjustment, so the flag is cleared.
                HasAdditiveMesh = false;
            }
        }

        public void AdjustMeshForAdditive(float tolerance, float toolCuttingPartLength)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                // This is the current stock mesh, including cuts already made.
                Meshf mesh = InternalVerifier.GetMesh();

                //inflate the bounding box with the cutting part length
                BoundingBoxf inflatedBb = mesh.BoundingBox;
                // Inflation is applied first. The corners are then pushed out again by the
                // inflated box's diagonal vector, so the working region grows on every side.
                inflatedBb.Inflate(toolCuttingPartLength);

                //find the inflated bb
                Vectorf sizeChange = new Vectorf(inflatedBb.DiagonalVector);
                inflatedBb.LowerLeft = inflatedBb.LowerLeft - sizeChange;
                inflatedBb.UpperRight = inflatedBb.UpperRight + sizeChange;

                //keep the XY inflation but take the maximum inflation from all the dimensions for Z 
                float zInflation = Math.Max(inflatedBb.DeltaX, Math.Max(inflatedBb.DeltaY, inflatedBb.DeltaZ));
                Vectorf newUpperLimit = inflatedBb.UpperRight;
                newUpperLimit.Z = newUpperLimit.Z + zInflation;

                // The current cut mesh is passed back in, so material removed so far is kept. Only
                // the bounds the engine may work in change.
                InternalVerifier.SetStockMesh(mesh, tolerance, inflatedBb.LowerLeft, newUpperLimit);
                HasAdditiveMesh = true;
            }
        }

        public void AdjustBackMeshFromAdditive(float tolerance)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                // This re-sets the current cut mesh as stock without explicit bounds, dropping the
                // enlarged region set by AdjustMeshForAdditive.
                InternalVerifier.SetStockMesh(InternalVerifier.GetMesh(), tolerance);
                HasAdditiveMesh = false;
            }
        }

        /// <summary>
        /// Sets a threshold for when colored cuts above value should be added to the gouge label list..
        /// Setting the gouge threshold to a small value will sometimes results in an improved quailty of the
        /// gouge chunk because simulating with smaller cuts gives less aliasing errors. It may be useful to
        /// to simulated with a seperate Verification and add the resulting chunk to the
        /// gouge list gotten by GetGougeList.
        /// </summary>
        /// <param name="value">The size of the threshold.</param>
        public void SetGougeThreshold(float value)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.GougeThreshold = value;
        }

        /// <summary>
        /// Sets a threshold for when colored cuts above value should be added to the excess label list.
        /// Setting the excess threshold to a small value will sometimes results in an improved quailty of the
        /// excess chunk because simulating with smaller cuts gives less aliasing errors. It may be useful to
        /// to simulated with a seperate Verification and add the resulting chunks to the
        /// excess list gotten by GetExcessList.
        /// </summary>
        /// <param name="value">The size of the threshold.</param>
        public void SetExcessThreshold(float value)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.ExcessThreshold = value;
        }

        /// <summary>
        /// Gets the currently set target.
        /// </summary>
        /// <returns>Null if no Target has been set, otherwise a reference to the target.</returns>
        public Meshf GetTarget()
        {
            return targetMesh;
        }

        /// <summary>
        /// Sets the mesh to compare the stock to when in comparison mode.
        /// </summary>
        /// <param name="mesh">A mesh that will be used as a target for comparison. Can be null.</param>
        public void SetTarget(Meshf mesh)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                // The reference is kept here so GetTarget returns the same instance that was
                // passed in. Null is accepted and stored as is.
                targetMesh = mesh;
                InternalVerifier.SetTarget(mesh);
            }
        }
        /// <summary>
        /// Returns if a target is set.
        /// </summary>
        /// <returns>True if a valid target is set, otherwise false.</returns>
        public bool HasTarget()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.GetTarget() != null;
        }

        /// <summary>
        /// Adds a mesh used for collision checking.
        /// </summary>
        /// <param name="mesh">The collision mesh.</param>
        /// <param name="safetyDistance">An optional safety distance that will be checked for collisions. Use same units as the mesh.</param>
        /// <param name="startPos">Specify the stock start position here. This is used for the spindle collision check.</param>
        /// <returns>The ID of the collision mesh, which can be used for identification.</returns>
        public int AddCollisionMesh(Meshf mesh, float safetyDistance, Frame startPos)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.AddCollisionMesh(mesh, safetyDistance, startPos);
        }

        /// <summary>
        /// Removes a collision mesh from the verifier.
        /// </summary>
        /// <param name="meshId">The collision mesh ID.</param>
        public void RemoveCollisionMesh(int meshId)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.RemoveCollisionMesh(meshId);
        }

        /// <summary>
        /// Checks for colliding tool against all set meshes. Bumps up the collision counters for the colliding meshes.
        /// </summary>
        public bool CheckCollisionMeshes()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.CheckCollisionMeshes();
        }

        /// <summary>
        /// Increase zoom towards the center of the stock.
        /// </summary>
        public void IncreaseZoom()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.IncreaseZoom();
        }
        /**
         * Zoom toward a specific bounding box
         * @param zoomBbox bounding box which the zoom will be focused
         */
        public void IncreaseZoomToBB(BoundingBoxf zoomBbox)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                // The engine takes the box as its two corners.
                Vectorf lowerLeft = zoomBbox.LowerLeft;
                Vectorf upperRight = zoomBbox.UpperRight;
                InternalVerifier.IncreaseZoomToBB(lowerLeft, upperRight);
            }
        }

        /// <summary>
        /// Decrease zoom towards the center of the stock.
        /// </summary>
        public void DecreaseZoom()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.DecreaseZoom();
        }


        /// <summary>
        /// Saves the current stock to a stream in Stream_.Stock format.
        /// </summary>
        /// <param name="stream">Stream to write to.</param>
        public void SaveStock(Stream stream)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.SaveStock(stream);
        }

        /// <summary>
        /// A get function for creation of EDegen renderoptions of the verifier.
        /// </summary>
        /// <returns>VerifierRenderOptions readonly struct with extra refine and redraw commands</returns>
        public VerifierRenderOptions GetRenderOptions()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                RenderOptions options = InternalVerifier.GetRenderOptions();
                // Only ShowEdges and ShowColorEdges are carried over. Other engine render options
                // are not exposed here.
                return new VerifierRenderOptions(options.ShowEdges, options.ShowColorEdges);
            }
        }

        /// <summary>
        /// A set function for creation of EDegen renderoptions of the verifier with a wrapped readonly struct
        /// </summary>
        /// <param name="options">Options struct</param>
        public void SetRenderOptions(ref VerifierRenderOptions options)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                // Fields other than the two edge flags take whatever a new RenderOptions starts
                // with, not the engine's current values.
                RenderOptions engineRenderOptions = new RenderOptions
                {
                    ShowEdges = options.ShowEdges,
                    ShowColorEdges = options.ShowColorEdges
                };
                InternalVerifier.SetRenderOptions(engineRenderOptions);
            }
        }

        /// <summary>
        /// Loads stock from a stream in Stream_.Stock format into the verifier.
        /// </summary>
        /// <param name="stream">Stream to read from.</param>
        public void LoadStock(Stream stream)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.LoadStock(stream);
        }

        public void ResetStockSpindleAutoMode()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.ResetStockSpindleAutoMode();
        }

        public int DeleteChunks(IEnumerable<int> chunkIds)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                int chunkVolume = 0;
                foreach (int id in chunkIds)
                {
                    // The total is a plain unchecked int sum of per-chunk results. An empty
                    // sequence returns 0, and a duplicate id is passed to DeleteChunk once for
                    // each time it occurs.
                    chunkVolume += InternalVerifier.DeleteChunk(id);
                }

                return chunkVolume;
            }
        }

        public int DeleteChunksNotTouching(List<Vectorf> fixturePoints, float equalTolerance)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.DeleteChunksNotTouching(fixturePoints, equalTolerance);
        }

        public int DeleteChunksTouching(List<Vectorf> fixturePoints, float equalTolerance)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.DeleteChunksTouching(fixturePoints, equalTolerance);
        }

        /// <summary>
        /// Split off selected chunks into a different Verification target.
        /// </summary>
        /// <remarks>
        /// Used to split up a verification into multiple streams or splitting off
        /// any parts of the stream that are not related to the target stream.
        /// </remarks>
        public void SplitOffChunksById(IEnumerable<int> chunkIds, Verification splitOffTarget)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.SplitOffChunksWithIds(chunkIds, splitOffTarget);
        }

        public int GetChunks(out IEnumerable<int> chunkIds)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                return InternalVerifier.GetChunks(out chunkIds);
        }

        public byte[] SaveSimulation()
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            using (MemoryStream result = new MemoryStream())
            {
                InternalVerifier.SaveSimulation(result);
                return result.ToArray();
            }
        }
        public void LoadSimulation(byte[] data)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            using(MemoryStream ms = new MemoryStream(data))
            {
                InternalVerifier.LoadSimulation(ms);
            }
        }

        public void GetPrimarySectionPlane(out Vectorf normalDirection, out float shift, out bool displaySection, out Color color)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                InternalVerifier.GetPrimarySectionPlane(out normalDirection, out shift, out displaySection);

                float intensity;
                bool alphaSupported, updateSectionStencilKey;
                // Only the shared colour is returned. Intensity and the flags are read and
                // dropped, and the colour is the last one set for either plane.
                InternalVerifier.GetSectionParameters(out color, out intensity, out alphaSupported, out updateSectionStencilKey);
            }
        }

        public void SetPrimarySectionPlane(Vectorf normalDirection, float shift, bool displaySection, Color color)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                InternalVerifier.SetPrimarySectionPlane(normalDirection, shift, displaySection);
                // Primary and secondary planes share one set of section parameters, so this colour
                // also becomes the secondary plane's colour. The alpha byte becomes the intensity,
                // e.g. A = 128 gives about 0.502.
                InternalVerifier.SetSectionParameters(color, color.A / 255.0f, true, true);
            }
        }

        public void GetSecondarySectionPlane(out Vectorf normalDirection, out float shift, out bool displaySection, out Color color)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                InternalVerifier.GetSecondarySectionPlane(out normalDirection, out shift, out displaySection);

                float intensity;
                bool alphaSupported, updateSectionStencilKey;
                // The colour is shared with the primary plane, so it is whichever plane was set
                // last.
                InternalVerifier.GetSectionParameters(out color, out intensity, out alphaSupported, out updateSectionStencilKey);
            }
        }

        public void SetSecondarySectionPlane(Vectorf normalDirection, float shift, bool displaySection, Color color)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                InternalVerifier.SetSecondarySectionPlane(normalDirection, shift, displaySection);
                // This overwrites the section parameters shared with the primary plane, including
                // its colour and intensity.
                InternalVerifier.SetSectionParameters(color, color.A / 255.0f, true, true);
            }
        }

        public void SetCollisionColor(float r, float g, float b, float alpha)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
                InternalVerifier.SetCollisionColor(r, g, b, alpha);
        }

        public void UpdateVerifierColorScheme(SimStreamColorScheme colorScheme, bool changeDrawMode)
        {
            using (InstalledProfiler.EnterScope("WelrivikVerification"))
            {
                // With changeDrawMode false, the scheme for colorScheme.DrawMode is still replaced
                // even if another mode is being drawn.
                if (changeDrawMode)
                {
                    InternalVerifier.DrawMode = colorScheme.DrawMode;
                }

                var collisionColor = colorScheme.CollisionColor;
                // The collision colour is scaled from bytes to 0..1, including alpha.
                SetCollisionColor(collisionColor.R / 255.0f, collisionColor.G / 255.0f,
                    collisionColor.B / 255.0f, collisionColor.A / 255.0f);
                ColorScheme colors = InternalVerifier.GetColorScheme(colorScheme.DrawMode);
                colors.Clear();
                // Existing entries are cleared first, so the engine scheme holds exactly the
                // supplied pairs. Byte channels are scaled to 0..1 and colour alpha is not passed
                // on.
                foreach (var (value, color) in colorScheme.Colors)
                {
                    colors.Add(value, color.R / 255.0f, color.G / 255.0f, color.B / 255.0f);
                }
            }
        }

        public void FireRedrawNeeded()
        {
            RedrawNeeded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Engine refine redraw requests are forwarded as RedrawNeeded, and the event arguments are
        /// dropped.
        /// </summary>
        void Verifier_RefineRedrawNeeded(object sender, RefineRedrawNeededEventArgs e)
        {
            FireRedrawNeeded();
        }

        void Verifier_RefineProgress(object sender, VerifierRefineProgressEventArgs e)
        {
            // Pass on the progress, including common status information
            FireQualityDrawProgressUpdate(isManualRefine, e.Common);
        }

        void Verifier_RefineStarted(object sender, VerifierRefineStartedEventArgs e)
        {
            // The manual flag is captured only here. Progress, completion and abort all report the
            // flag of the most recent start.
            isManualRefine = e.Manual;
            FireQualityDrawUpdate(isManualRefine, QualityDrawEventArgs.DrawStatus.Started);
        }

        void Verifier_RefineCompleted(object sender, VerifierRefineCompletedEventArgs e)
        {
            FireQualityDrawUpdate(isManualRefine, QualityDrawEventArgs.DrawStatus.Ended);
        }

        void Verifier_RefineAborted(object sender, VerifierRefineAbortedEventArgs e)
        {
            FireQualityDrawUpdate(isManualRefine, QualityDrawEventArgs.DrawStatus.Cancelled);
        }
    }
}
