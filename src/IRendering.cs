using MeldeRix.AbstractRendering;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Graphics;
using MeldeRix.Simulations;
using MeldeRix.Util;
using System;

namespace MeldeRix {
    /// <summary>Provides core rendering capabilities and meta information about the rendered image.</summary>
    public interface IRendering : IDisposable, IGraphicsResource {
        /// <summary>Executes an action if the rendering was not cleaned up.</summary>
        /// <param name="action"></param>
        /// <remarks> The rendering is only guaranteed to stay alive during the action. </remarks>
        void InvokeIfNotCleanedUp(Action<IRendering> action);
        /// <summary>
        /// Returns fallback when the rendering was cleaned up and the function did not run.
        /// </summary>
        T InvokeIfNotCleanedUp<T>(Func<IRendering, T> action, T fallback);

        /// <summary>
        /// All renderers have finished updating.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is at end; otherwise, <c>false</c>.
        /// </value>
        bool IsAtEnd { get; }
        /// <summary>
        /// Maps picking ids to picked objects.
        /// </summary>
        IPickingColorTable PickingIdTable { get; }
        ToolMeshRendererContainer ToolMeshContainer { get; }
        IRedrawRequiredBroadcaster Broadcaster { get; }
        DataProvider DataProvider { get; }
        /// <summary>
        /// Returns whether the picking color of the identifier had to be updated.
        /// </summary>
        bool UpdatePickingColorIfRequired (object identifier, RenderingOptions renderingOptions);
        MeshRenderer GetMeshRenderer (KinematicNode node);
        void RenderMeshRenderer (Renderer renderer, RenderingOptions options);
        SimulationRendering GetSimulationRendering (Simulation simulation);
        /// <summary>
        /// Registered objects are disposed together with this rendering.
        /// </summary>
        void RegisterDispose (IDisposable disposable);
        /// <summary>
        /// Draws the simulation with the given parameters and options.
        /// </summary>
        bool Draw (Simulation simulation, ISimStreamParameterAdapter paramAdapter, RenderingOptions options);
        void AddAdditionalMeshes (MeshRenderer addMeshRenderer);
        void ClearAdditionalMeshes ();
        object GetPickedObject (int id);
        /// <summary>
        /// Both the display attributes and the change notifier are optional.
        /// </summary>
        void Register (ISimulation simulation, IOptional<IMachineDisplayAttributes> machineRenderAdapter, IOptional<IToolpathAnalysisChangedNotifier> toolpathAnalysisChangedNotifier);
        string FormatLabelInfo (SmartMeasureLabel info);
        IToolpathCreatorProvider TPCreatorProvider { get; }
        ISharedGraphicsResources SharedGraphicsResources { get; }
        /// <summary>
        /// Creates a map that keeps section planes per stock.
        /// </summary>
        ISectionPlaneMap CreateSectionPlaneMap();
        void PrepareDraw (Simulation simulation);
        /// <summary>
        /// Raised when a rendering for a simulation is created.
        /// </summary>
        event EventHandler<SimulationRenderingEventArgs> SimulationRenderingCreated;
        ISimStreamParameterAdapter m_paramAdapter { get; }
        INativeVerifyMoveFunctions NativeVerifyMoveFunctions { get; }
    }
}
