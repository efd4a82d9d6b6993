using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MeldeRix
{
    /// <summary>
    /// Manages multiple verifier instances, one for each stock component.
    /// The verifier instances are tracked by a respective stock component in
    /// a dictionary.
    /// All function calls and changes made to a MultiVerifier are normally redirected
    /// to its contained verifier instances appropriately.
    /// </summary>
    public class MultiVerifier : SimStreamRefineNotifier
    {
        /// <summary> Indicates whether the MultiVerifier instance has been disposed already. </summary>
        private bool disposed;

        /// <summary> Storage for SelectionMode property.
        /// This allows initializing verifier instances created
        /// after SelectionMode changed. </summary>
        private VerifierSelectionMode selectionMode;
        
        /// <summary> Storage for MoveId property.
        /// This allows initializing verifier instances created
        /// after SelectionMode changed. </summary>
        private float moveID;

        /// <summary> Storage for RapidMove property.
        /// This allows initializing verifier instances created
        /// after SelectionMode changed. </summary>
        private bool rapidMode;

        /// <summary> Storage for Operation property.
        /// This allows initializing verifier instances created
        /// after SelectionMode changed. </summary>
        private int operation;

        /// <summary> Stores the id of the currentCutTool
        /// This allows initializing verifier instances created
        /// after SelectionMode changed. </summary>
        private int currentCutTool;

        /// <summary> Stores the meshquality, which is used to tesselate the workpiece.
        /// This allows initializing verifier instances created
        /// after SelectionMode changed. </summary>
        private int meshQuality;

        /// <summary> Stores the tool behavior for all verifiers.
        /// This allows initializing verifier instances created
        /// after SelectionMode changed. </summary>
        private VerifierToolBehavior toolBehavior;

        /// <summary> Storage for StockSpindleMode property.
        /// This allows initializing verifier instances created
        /// after SelectionMode changed. </summary>
        private VerifierStockSpindleMode spindleMode;

        /// <summary>
        /// Storage for verifier instances, with their corresponding component.
        /// </summary>
        private readonly Dictionary<LatheComponents, WelrivikVerification> verifier;

        /// <summary>
        /// Constructor.
        /// </summary>
        public MultiVerifier()
        {
            // The dictionary must exist before the MeshQuality setter below enumerates
            // verifier.Values, or that setter would throw NullReferenceException.
            verifier = new Dictionary<LatheComponents, WelrivikVerification>();
            zoomAreaProgressStore = new Dictionary<WelrivikVerification, float>();
            fullStockProgressStore = new Dictionary<WelrivikVerification, float>();
            // This goes through the property so the cache holds 1 for verifiers registered later.
            // No verifiers exist yet, so nothing else is updated.
            MeshQuality = 1; //set meshquality to default settings used by editor 
        }

        /// <summary>
        /// Destructor calls Dispose.
        /// </summary>
        ~MultiVerifier()
        {
            Dispose(false);
        }

        /// <summary>
        /// Dispose the MultiVerifier.
        /// </summary>
        /// <param name="disposing">Whether or not the dispose is called explicitly from the user.</param>
        private void Dispose(bool disposing)
        {
            if (disposed)
                return;

            // Contained verifiers are disposed only on an explicit Dispose. From the finalizer,
            // other managed objects may already have been finalized.
            if (disposing)
            {
                verifier.Values.DisposeAll();
            }

            // The flag makes repeated Dispose calls do nothing.
            disposed = true;
        }

        /// <summary>
        /// Dispose the MultiVerifier.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Add a verifier for a specific component, using the specified verifier instance.
        /// </summary>
        /// <param name="aVerifier">The WelrivikVerifier instance to use.</param>
        /// <param name="aStockComponent"></param>
        /// <returns>The given verifier instance after it has been registered.</returns>
        public WelrivikVerification RegisterVerifier(WelrivikVerification aVerifier, LatheComponents aStockComponent)
        {
            // The cached settings are pushed first, so a verifier registered late starts with the
            // same state as the others. The setters below may skip their loop when a value is
            // unchanged, so this copy is the only way a new verifier gets those values.
            aVerifier.SelectionMode = SelectionMode; // Ensure registered verifier has the same selection mode
            //as the others.

            aVerifier.MoveID = MoveID;
            aVerifier.RapidMode = RapidMode;
            aVerifier.Operation = Operation;
            aVerifier.CurrentCutTool = CurrentCutTool;
            aVerifier.MeshQuality = MeshQuality;
            aVerifier.ToolBehavior = ToolBehavior;
            aVerifier.StockSpindleMode = StockSpindleMode;
            // Handlers are attached before the verifier is added, so events it raises as soon as
            // it is tracked are already merged.
            aVerifier.QualityDrawUpdate += Verifier_QualityDrawUpdate;
            aVerifier.QualityDrawProgressUpdate += Verifier_QualityDrawProgressUpdate;
            
            // Add throws ArgumentException if this component already has a verifier. That happens
            // after the settings and handlers above were applied to aVerifier.
            verifier.Add(aStockComponent, aVerifier);

            return aVerifier;
        }

        /// <summary>
        /// Gets the verifier for the specified stock component.
        /// </summary>
        /// <param name="stockComponent">The stockComponent to query for its respective verifier instance.</param>
        /// <returns>The verifier for the specified stock component if it exists, null otherwise.</returns>
        public WelrivikVerification this[LatheComponents stockComponent]
        {
            get
            {
                WelrivikVerification foundVerifier;

                // TryGetValue sets the out value to null when the component has no verifier, so
                // the indexer returns null instead of throwing.
                verifier.TryGetValue(stockComponent, out foundVerifier);

                return foundVerifier;
            }
        }

        /// <summary>
        /// Gets all the underlying verifier instances.
        /// </summary>
        /// <returns>A collection of all verifier instances.</returns>
        public ICollection<WelrivikVerification> AllInstances
        {
            get
            {
                // This returns a live view of the dictionary, not a copy. It reflects later
                // registrations, and enumerating it while RegisterVerifier runs throws.
                return verifier.Values;
            }
        }

        /// <summary>
        /// Gets all the stockComponents being tracked by this verifier.
        /// </summary>
        /// <returns>A collection of all stock components being tracked by this verifier.</returns>
        public ICollection<LatheComponents> AllComponents
        {
            get
            {
                // This is a live view of the keys, with the same rules as AllInstances.
                return verifier.Keys;
            }
        }

        /// <summary> See SetSelectionMode. </summary>
        public VerifierSelectionMode SelectionMode
        {
            get
            {
                return selectionMode;
            }

            set
            {
                selectionMode = value;

                foreach (WelrivikVerification v in verifier.Values)
                {
                    v.SelectionMode = value;
                }
            }
        }

        /// <summary>See SetMoveID. </summary>
        public float MoveID
        {
            get
            {
                return moveID;
            }

            set
            {
                moveID = value;
                foreach (WelrivikVerification v in verifier.Values)
                {
                    v.MoveID = value;
                }
            }
        }

        /// <summary>See SetRapidMode. </summary>
        public bool RapidMode
        {
            get
            {
                return rapidMode;
            }

            set
            {
                // The verifiers are not updated when the value is unchanged. Since the field
                // starts false, setting false before any change pushes nothing; RegisterVerifier
                // still copies the cached value to new verifiers.
                if (rapidMode == value)
                    return;
                rapidMode = value;
                foreach (WelrivikVerification v in verifier.Values)
                {
                    v.RapidMode = value;
                }
            }
        }

		/// <summary> Forces the rapid mode flag without making other updates.
		/// 
		/// Should only be used by the simulation in a very specific way
		///  by which the simulation proactively simulates commands and caches the results
		///  until the next time the user stops, or rapid mode is disabled,
		///  or failure is detected. </summary>
        public bool ForceRapidMode {
            set {
                // Unlike RapidMode, this sets the value on every verifier even if the cached flag
                // already matches.
                rapidMode = value;
                foreach (WelrivikVerification v in verifier.Values)
                {
                    v.RapidMode = value;
                }            
            } }

        /// <summary>See SetMeshQuality. </summary>
        public int MeshQuality
        {
            get
            {
                return meshQuality;
            }

            set
            {
                meshQuality = value;
                foreach (WelrivikVerification v in verifier.Values)
                {
                    v.MeshQuality = value;
                }
            }
        }

        /// <summary>See SetOperation. </summary>
        public int Operation
        {
            get
            {
                return operation;
            }

            set
            {
                if (operation == value)
                    return;
                operation = value;
                foreach (WelrivikVerification v in verifier.Values)
                {
                    v.Operation = value;
                }
            }
        }

        /// <summary> See SetCurrentCutTool. </summary>
        public int CurrentCutTool
        {
            get
            {
                return currentCutTool;
            }

            set
            {
                if (currentCutTool == value)
                    return;
                currentCutTool = value;
                foreach (WelrivikVerification v in verifier.Values)
                {
                    v.CurrentCutTool = value;
                }
            }
        }

        /// <summary>See SetToolBehavior. </summary>
        public VerifierToolBehavior ToolBehavior
        {
            get
            {
                return toolBehavior;
            }

            set
            {
                toolBehavior = value;
                foreach (WelrivikVerification v in verifier.Values)
                {
                    v.ToolBehavior = value;
                }
            }
        }

        /// <summary>See SetStockSpindleMode. </summary>
        public VerifierStockSpindleMode StockSpindleMode
        {
            get
            {
                return spindleMode;
            }

            set
            {
                if (spindleMode == value)
                    return;
                spindleMode = value;
                foreach (WelrivikVerification v in verifier.Values)
                {
                    v.StockSpindleMode = value;
                }
            }
        }

        /// <summary>
        /// Gets the total number of triangles drawn for all inner verifier instances.
        /// </summary>
        public int TrianglesDrawn
        {
            get
            {
                int triangles = 0;

                foreach (WelrivikVerification v in verifier.Values)
                {
                    // The sum is unchecked, so it would wrap past int.MaxValue. With no verifiers
                    // it is 0.
                    triangles += v.TrianglesDrawn;
                }

                return triangles;
            }

        }

        /// <summary>
        /// Calculates the average of all inner verifier instance's precision.
        /// </summary>
        public float AveragePrecision
        {
            get
            {
                int verifiersCount = verifier.Count;
                float precision = 0;

                // With no verifiers the average is 0 rather than a division by zero. Otherwise it
                // is the unweighted mean; for example, precisions 0.2 and 0.4 give 0.3.
                if (verifiersCount > 0)
                {
                    float totalPrecision = 0;

                    foreach (WelrivikVerification v in verifier.Values)
                    {
                        totalPrecision += v.Precision;
                    }

                    precision = totalPrecision / verifiersCount;
                }

                return precision;
            }
        }

        /// <summary>
        /// Resets this verifier's state.
        /// </summary>
        public void Reset()
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.Reset();
            }
        }

        /// <summary>
        /// Resets each verifier back to their respective initial stock.
        /// </summary>
        public void ResetToInitialStock()
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.ResetToInitialStock();
            }
        }

        /// <summary>
        /// Sets the tools used by this verifier.
        /// </summary>
        /// <param name="tools">A list of tools to set.</param>
        /// <param name="toolIds">List of tool ids that correspond to the tools.</param>
        public void SetTools(List<Tool> tools, List<Int32> toolIds)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                // Tools are not cached here, so a verifier registered after this call does not
                // receive them.
                v.InternalVerifier.SetTools(tools, toolIds);
            }

        }

        /// <summary>
        /// Forces a redraw for each type of view in each stock verifier.
        /// </summary>
        public void ForceRedraw()
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.ForceRedraw();
            }
        }

        /// <summary>
        /// Returns the total verification result of this verifier.
        /// </summary>
        /// <returns>Total verification result of this verifier.</returns>
        public VerificationResult GetVerificationResult()
        {
            int verificationResult = 0;

            foreach (WelrivikVerification v in verifier.Values)
            {
                // The results are combined as bit flags. For example, one verifier reporting flag
                // A and another reporting flag B gives A | B. With no verifiers the result is the
                // zero value.
                verificationResult |= (int)v.GetVerificationResult();
            }

            return (VerificationResult)verificationResult;
        }

        /// <summary>
        /// Called when the simulation ends successfully.
        /// </summary>
        public void OnSimulationEnded()
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.OnSimulationEnded();
            }
        }

        /// <summary>
        /// Called when the simulation stops but not because it ended.
        /// </summary>
        public void OnSimulationStopped()
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.OnSimulationStopped();
            }
        }

        /// <summary>
        /// Returns a collection of merged verification results from all stock.
        /// </summary>
        public List<MergedBufferedResult> GetBufferedVerificationResults()
        {
            // With no verifiers registered this stays null, so callers get null rather than an
            // empty list.
            List<MergedBufferedResult> mergedResults = null;

            foreach (WelrivikVerification v in verifier.Values)
            {
                List<BufferedResult> bufferedResults = v.GetBufferedVerificationResults();

                if (mergedResults == null)
                {
                    // The first verifier's list fixes the length and order of the merged result.
                    mergedResults = new List<MergedBufferedResult>(bufferedResults.Count);

                    foreach (BufferedResult result in bufferedResults)
                    {
                        mergedResults.Add(new MergedBufferedResult(result));
                    }

                    continue;
                }

                // Results are merged by index, so every verifier's list must line up with the
                // first one's. A later list longer than the first throws
                // ArgumentOutOfRangeException. A shorter one leaves the trailing merged entries
                // unchanged.
                for (int i = 0; i != bufferedResults.Count; ++i )
                {
                    mergedResults[i].Merge(bufferedResults[i]);
                }
            }

            return mergedResults;
        }

        /// <summary>
        /// Writes all current stock parts to the specified stream.
        /// </summary>
        /// <param name="stream"></param>
        public void SaveStock(Stream stream)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                // All parts go into one stream, one after another, in dictionary enumeration
                // order.
                v.SaveStock(stream);
            }
        }


        /// <summary>
        /// Reads in workpieces from saved stock parts
        /// </summary>
        /// <param name="stream">The stream to read stock parts from.</param>
        public void LoadStock(Stream stream)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                // Each verifier reads its part from the current stream position. The registered
                // verifiers and their order must therefore match those used when SaveStock wrote
                // the stream.
                v.LoadStock(stream);
            }
        }

        /// <summary>
        /// Adds a tool with the specified toolId to each verifier.
        /// </summary>
        /// <param name="tool">The tool to add.</param>
        /// <param name="toolId">The tool id that corresponds to the tool.</param>
        public void AddTool(Tool tool, int toolId)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                // This tool is not cached, so verifiers registered later do not receive it.
                v.InternalVerifier.AddTool(tool, toolId);
            }
        }

        /// <summary>
        /// Buffer the linar interpolated cut from startFrame to endFrame for later Simulation.
        /// </summary>
        /// <param name="startFrame"> The Frame where the cut begins </param>
        /// <param name="endFrame"> The Frame where the cut ends</param>
        public void BufferedCut(Frame startFrame, Frame endFrame)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.BufferedCut(startFrame, endFrame);
            }
        }

        /// <summary>
        /// Buffer the linar interpolated cut from startFrame to endFrame for later
        /// Simulation with an addiotional XYZ offset.
        /// </summary>
        /// <param name="startFrame"> The Frame where the cut begins </param>
        /// <param name="endFrame"> The Frame where the cut ends</param>
        /// <param name="pitch"> The index of thread ie the ammount the tool advances per 360DEG rotation of the spindle </param>
        /// <param name="offset"> The offeset of the indexing </param>
        /// <param name="trueHelix"></param>
        public void BufferedThreadCut(Frame startFrame, Frame endFrame, float pitch, float offset, bool trueHelix)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.BufferedThreadCut(startFrame, endFrame, pitch, offset, trueHelix);
            }
        }

        /// <summary>
        /// Buffer the linar interpolated cut from startFrame to endFrame for later
        /// Simulation with an circular sweep around a given point and optional additional
        /// height change and radius change.
        /// </summary>
        /// <param name="startFrame">The Frame where the cut begins</param>
        /// <param name="circleCenter">The origin of the sweep </param>
        /// <param name="circlePlaneNormal">The normal vector of the plane in which the sweep is executed
        /// The origin of the plane is equal to circleCenter</param>
        /// <param name="sweepAngle">The angle by which to rotate in degrees</param>
        /// <param name="heightChange">The height change of the start/end point</param>
        /// <param name="radiusChange">The radius change of the start/end point</param>
        public void BufferedCircularSweepCut(Frame startFrame, Vectorf circleCenter, Vectorf circlePlaneNormal,
                                                float sweepAngle, float heightChange, float radiusChange)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.BufferedCircularSweepCut(startFrame, circleCenter, circlePlaneNormal, sweepAngle, heightChange, radiusChange);
            }
        }

        /// <summary>
        /// Apply a machining move for an material selective cut
        /// </summary>
        /// <param name="startFrame"> The frame at the start of the cut to be simulated </param>
        /// <param name="endFrame"> The frame at the end of the cut to be simulated </param>
        /// <param name="startSpindleAngle"> The spindle angle at the start of the move </param>
        /// <param name="endSpindleAngle"> The spindle angle at the start of the move </param>
        public void BufferThreadMove(Frame startFrame, Frame endFrame, float startSpindleAngle, float endSpindleAngle,
                                     bool trueHelix)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.BufferThreadMove(startFrame, endFrame, startSpindleAngle, endSpindleAngle, trueHelix);
            }
        }

        /// <summary>
        /// Simulates the cut with linar interpolation from the startFrame to endFrame
        /// immediately.
        /// </summary>
        /// <param name="startFrame">The Frame where the cut begins</param>
        /// <param name="endFrame">The Frame where the cut ends</param>
        /// <returns>True if the cut was simulated, false otherwise.</returns>
        public bool Cut(Frame startFrame, Frame endFrame)
        {
            bool success = false;

            foreach (WelrivikVerification v in verifier.Values)
            {
                // |= does not short-circuit, so every verifier makes the cut even after one has
                // succeeded. The result is true if any verifier simulated it, and false when none
                // are registered.
                success |= v.Cut(startFrame, endFrame);
            }

            return success;
        }

        /// <summary>
        /// Simulates the cut with linar interpolation from the startFrame to endFrame
        /// with the given indexing immediately.
        /// </summary>
        /// <param name="startFrame">The Frame where the cut begins</param>
        /// <param name="endFrame">The Frame where the cut ends</param>
        /// <param name="pitch"> The index of thread ie the ammount the tool advances per 360DEG rotation of the spindle </param>
        /// <param name="offset"> The offeset of the indexing </param>
        /// <returns>True if the cut was simulated, false otherwise.</returns>
        public bool ThreadCut(Frame startFrame, Frame endFrame, float pitch, float offset, bool trueHelix)
        {
            bool success = false;

            foreach (WelrivikVerification v in verifier.Values)
            {
                // Every verifier is called. The result is true if any of them simulated the cut.
                success |= v.ThreadCut(startFrame, endFrame, pitch, offset, trueHelix);
            }

            return success;
        }

        /// <summary>
        /// Simulates the cut with a linar interpolation from the startFrame to endFrame
        /// and a circular sweep around a given point with optional additional height 
        /// change and radius change immediately.
        /// </summary>
        /// <param name="startFrame">The Frame where the cut begins</param>
        /// <param name="circleCenter">The origin of the sweep </param>
        /// <param name="circlePlaneNormal">The normal vector of the plane in which the sweep is executed
        /// The origin of the plane is equal to circleCenter</param>
        /// <param name="sweepAngle">The angle by which to rotate in degrees</param>
        /// <param name="heightChange">The height change of the start/end point</param>
        /// <param name="radiusChange">The radius change of the start/end point</param>
        /// <returns></returns>
        public bool CircularSweepCut(Frame startFrame, Vectorf circleCenter, Vectorf circlePlaneNormal,
                                                float sweepAngle, float heightChange, float radiusChange)
        {
            bool success = false;

            foreach (WelrivikVerification v in verifier.Values)
            {
                // Every verifier is called. The result is true if any of them simulated the cut.
                success |= v.CircularSweepCut(startFrame, circleCenter, circlePlaneNormal, sweepAngle, heightChange, radiusChange);
            }

            return success;
        }

        /// <summary> Handles a zoom in for all verifier views. </summary>
        public void IncreaseZoom()
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.IncreaseZoom();
            }
        }

        /// <summary> Handles a zoom out for all verifier views. </summary>
        public void DecreaseZoom()
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.DecreaseZoom();
            }
        }

        /// <summary>
        /// Restores back to auto mode if it was overridden from a previous call
        /// to SetLatheComponent().
        /// </summary>
        public void ResetStockSpindleAutoMode()
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                // The cached spindleMode is not changed. Setting StockSpindleMode to the cached
                // value afterwards is therefore skipped by its equality check.
                v.ResetStockSpindleAutoMode();
            }
        }
        /// <summary>
        /// Sets to free the memory for postprocessor files at the run of every tool change block.
        /// </summary>
        /// <param name="flag">The free memory only when optimized flag to be set</param>
        public void EnableFreeMemoryOnToolChangeOptimization(bool flag)
        {
            foreach(WelrivikVerification v in verifier.Values)
            {
                v.EnableFreeMemoryOnToolChangeOptimization(flag);
            }
        }
        
        /// <summary>
        /// Switches the backend verifier over to using the GPU or turn if off again.
        /// Use GetGpuSimSupport() to check for device support and display appropriate error
        /// messages to the user.
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="gpuOnly"></param>
        public void EnableGPUSimulation(bool flag, bool gpuOnly)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.EnableGPUSimulation(flag, gpuOnly);
            }
        }

        /// <summary>
        /// Takes the logical AND of GPU support for all verifiers
        /// </summary>
        /// <returns></returns>
        public VerifierGpuSimSupport GetGpuSimSupport()
        {
            // The result starts with every flag set and is narrowed by each verifier that has
            // stock. Verifiers without stock do not restrict it. If no verifier has stock, all
            // four flags are returned.
            VerifierGpuSimSupport result = VerifierGpuSimSupport.OpenCl |
                                           VerifierGpuSimSupport.Cuda |
                                           VerifierGpuSimSupport.Enabled |
                                           VerifierGpuSimSupport.GpuOnly;

            foreach (WelrivikVerification v in verifier.Values)
            {
                if (v.HasStock())
                {
                    result &= v.GetGpuSimSupport();
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the extent of the current colorscheme (in Distance Mode Colorcoding) across
        /// all verifier instances.
        /// </summary>
        /// <param name="drawMode"></param>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public void GetColorSchemeExtent(WorkpieceDrawMode drawMode, out float min, out float max)
        {
            var extents = verifier.Values.Select(v =>
                          {
                              float outMin, outMax;
                              v.InternalVerifier.GetColorSchemeExtent(drawMode, out outMin, out outMax);
                              return Tuple.Create(outMin, outMax);
                          })
                          .ToArray();

            // Min and Max throw InvalidOperationException when no verifiers are registered. The
            // results are collected into an array first, so each verifier is queried only once.
            min = extents.Min(x => x.Item1);
            max = extents.Max(x => x.Item2);
        }

        /// <summary>
        /// Sets comparison colour scheme for all verifiers
        /// </summary>
        public void SetComparisonColorScheme(float negTolerance, float posTolerance, float offset)
        {
            foreach (WelrivikVerification v in verifier.Values)
            {
                v.SetComparisonColorScheme(negTolerance, posTolerance, offset);
            }
        }

        /// <summary>
        /// Calls a simulation with stock for all verifiers
        /// </summary>
        public void SimulateBufferedCutsIfHasStock()
        {
            // Verifiers run in parallel only when the ini switch is on and there are at least two.
            // In that case the order of simulation and the thread that raises their events are not
            // fixed.
            if (UbvsIniParams.ParalellizeMultiVerifier && verifier.Count > 1)
            {
                verifier.Values.Where(x => x.HasStock()).AsParallel().ForAll( x =>
                {
                    x.SimulateBufferedCuts();
                });
            }
            else
            {
                foreach (WelrivikVerification v in verifier.Values)
                {
                    if (v.HasStock())
                    {
                        v.SimulateBufferedCuts();
                    }
                }
            }
        }

        /// <summary>
        /// Handles a QualityDrawUpdate of an inner verifier.
        /// For each inner verifier, a DrawStatus.Started message gets converted to a single Start.
        /// For each inner verifier, a DrawStatus.Ended message gets converted to a single End.
        /// DrawStatus.ProgressUpdate messages are ignored because it's not possible to calculate a single progress
        /// from different progresses.
        /// </summary>
        /// <param name="src">The source of the event trigger. Is an inner verifier</param>
        /// <param name="args">Event arguments</param>
        private void Verifier_QualityDrawUpdate(object src, QualityDrawEventArgs args)
        {
            // The cast throws InvalidCastException if the sender is not a WelrivikVerification. These
            // handlers are attached only in RegisterVerifier.
            WelrivikVerification verifier = (WelrivikVerification)src;

            // Ended and Cancelled share one path. Any other status is ignored here, because
            // per-verifier progress comes through QualityDrawProgressUpdate instead.
            switch (args.Status)
            {
                case QualityDrawEventArgs.DrawStatus.Ended:
                case QualityDrawEventArgs.DrawStatus.Cancelled:
                    HandleQualityDrawUpdate_ENDED_CANCELLED(verifier, args);
                    break;
                case QualityDrawEventArgs.DrawStatus.Started:
                    HandleQualityDrawUpdate_STARTED(verifier, args);
                    break;
            }
        }

        /// <summary>
        /// Handles a QualityDrawProgressUpdate of an inner verifier.
        /// Each DrawStatus.ProgressUpdate of each inner verifier getss collected.
        /// An average gets calculated and passed to the event listerers.
        /// </summary>
        /// <param name="src">The source of the event trigger. Is an inner verifier</param>
        /// <param name="args">Event arguments</param>
        private void Verifier_QualityDrawProgressUpdate(object src, QualityDrawProgressEventArgs args)
        {
            WelrivikVerification verifier = (WelrivikVerification)src;

            HandleQualityDrawUpdate_RUNNING(verifier, args);
        }

        /// <summary>
        /// Handles a QualityDrawUpdate of an inner verifier.
        /// Sets the the new progress state of the source verifier.
        /// Calculates the new average progress state.
        /// Passes the new progress state to all event listeners.
        /// </summary>
        /// <param name="src">The source of the event trigger. Is an inner verifier</param>
        /// <param name="args">Event arguments</param>
        private void HandleQualityDrawUpdate_RUNNING(WelrivikVerification src, QualityDrawProgressEventArgs args)
        {
            float progress;
            
            // The progress handlers below take this lock because, as the class summary says, their
            // events come from background drawing, and SimulateBufferedCutsIfHasStock may run
            // several verifiers at once on PLINQ threads. The stores are read and written only
            // inside this lock.
            lock (progressStoreLock)
            {
                // Manual (zoom area) and full-stock drawing are tracked separately, so one kind of
                // drawing never changes the other's average or end notice.
                Dictionary<WelrivikVerification, float> store = args.Manual ? zoomAreaProgressStore : fullStockProgressStore;

                store[src] = args.Progress;

                // This is an unweighted mean over the verifiers that have an entry in this store,
                // not over all registered verifiers. For example, entries 0.5 and 1.0 report 0.75.
                // Count is at least one here because src was just stored.
                progress = store.Values.Sum() / store.Count;
            }
            
            // The event is raised outside the lock, so listeners do not run while the lock is
            // held.
            FireQualityDrawProgressUpdate(args.Manual, progress);
        }

        /// <summary>
        /// Handles a QualityDrawUpdate of an inner drawer.
        /// Gets the Progress of the inner draw operation.
        /// Checks for each inner verifier if the progress is 1.0.
        /// If yes, the state gets cleared.
        /// Message gets passed to all event listerners.
        /// </summary>
        /// <param name="src">The source of the event trigger. Is an inner verifier</param>
        /// <param name="args">Event arguments</param>
        private void HandleQualityDrawUpdate_ENDED_CANCELLED(WelrivikVerification src, QualityDrawEventArgs args)
        {
            bool clear;

            lock (progressStoreLock)
            {
                Dictionary<WelrivikVerification, float> store = args.Manual ? zoomAreaProgressStore : fullStockProgressStore;
                
                // Marking src as finished with 1.0 lets the check below find out whether every
                // listed verifier is done.
                store[src] = 1.0f;
                clear = true;

                // The cancellation flag stays set until the combined end notice is sent. If one
                // verifier cancels and another ends normally, listeners get a single Cancelled
                // once both have reported.
                if (args.Status == QualityDrawEventArgs.DrawStatus.Cancelled)
                {
                    if (args.Manual)
                    {
                        zoomAreaProgressContainsCancellation = true;
                    }
                    else
                    {
                        fullStockProgressContainsCancellation = true;
                    }
                }

                foreach(var value in store.Values)
                {
                    // This is an exact float compare. It works because finished entries are set to
                    // the literal 1.0f above, not reached through progress reports.
                    if(value != 1.0f)
                    {
                        clear = false;
                    }
                }

                // Entries are removed, so the store is empty after a round finishes and the
                // next round sends a combined Started.
                if (clear)
                {
                    // The keys are copied first because removing entries while
                    // enumerating Keys throws InvalidOperationException.
                    foreach (var key in store.Keys.ToArray())
                    {
                        store.Remove(key);
                    }
                }
            }
            
            // The combined end is sent only once per round, when the last listed verifier
            // finishes. Earlier Ended or Cancelled reports are swallowed.
            if(clear)
            {
                // The outcome is Cancelled if any verifier in this round cancelled, and Ended
                // otherwise.
                var endStatus = (args.Manual ? zoomAreaProgressContainsCancellation : fullStockProgressContainsCancellation) ? 
                    QualityDrawEventArgs.DrawStatus.Cancelled : QualityDrawEventArgs.DrawStatus.Ended;
                
                FireQualityDrawUpdate(args.Manual, endStatus);

                // The flag is reset only for the store that just finished, so a cancellation in
                // the other kind of drawing is kept.
                if (args.Manual)
                {
                    zoomAreaProgressContainsCancellation = false;
                }
                else
                {
                    fullStockProgressContainsCancellation = false;
                }                
            }
        }

        /// <summary>
        /// Checks the if the progress state of all inner verifiers is empty.
        /// If yes, a global Started message is passed to all event listener.
        /// Set the progress state of the source verifier to 1.0.
        /// </summary>
        /// <param name="src">The source of the event trigger. Is an inner verifier</param>
        /// <param name="args">Event arguments</param>
        private void HandleQualityDrawUpdate_STARTED(WelrivikVerification src, QualityDrawEventArgs args)
        {
            bool empty;

            lock (progressStoreLock)
            {
                Dictionary<WelrivikVerification, float> store = args.Manual ? zoomAreaProgressStore : fullStockProgressStore;

                // empty is read before src is removed, so the combined Started notice goes out
                // only when the store had no entries at all. A verifier restarting while others
                // are still listed is absorbed into the round already under way.
                empty = !store.Any();
                // Removing src drops its old value, so a restarting verifier does not count in the
                // average until its next progress report.
                store.Remove(src);
                
                // This handler is reached only through the Started case of
                // Verifier_QualityDrawUpdate, so args.Status here is Started.
                if(args.Status == QualityDrawEventArgs.DrawStatus.Ended || args.Status == QualityDrawEventArgs.DrawStatus.Cancelled) 
                { 
                    store[src] = 1.0f;
                }
            }

            if (empty)
            {
                FireQualityDrawUpdate(args.Manual, QualityDrawEventArgs.DrawStatus.Started);
            }
        }

        /// <summary> Guards access to the progress stores. </summary>
        readonly object progressStoreLock = new object();

        /// <summary>
        /// Stores the progress state of each verifier for a zoom for later average calculation.
        /// </summary>
        private readonly Dictionary<WelrivikVerification, float> zoomAreaProgressStore;

        /// <summary>
        /// Stores the progress state of each verifier for a full update for later average calculation.
        /// </summary>
        private readonly Dictionary<WelrivikVerification, float> fullStockProgressStore;
        
        /// <summary>
        /// Indicates whether the progress store for a zoom update contains a cancellation.
        /// </summary>
        private bool zoomAreaProgressContainsCancellation;

        /// <summary>
        /// Indicates whether the progress store for a full update contains a cancellation.
        /// </summary>
        private bool fullStockProgressContainsCancellation;
    }
}
