using MeldeRix.Measure;
using MeldeRix.Simulations;
using MeldeRix.Util;
using System;

namespace MeldeRix
{
    /// <summary>
    /// A smart measure result shown as a text box on screen. The box is kept relative to the
    /// measured point's place on screen; the text is filled in by the main rendering. The label
    /// owns its measurement.
    /// </summary>
    public abstract class SmartMeasureLabel : IDisposable
    {
        private readonly ISmartMeasureAccess m_smartMeasureAccess;

        protected SmartMeasureLabel(ISmartMeasureAccess smartMeasureAccess, SimulationPosition simulationPosition)
        {
            m_smartMeasureAccess = smartMeasureAccess;
            SimulationPosition = simulationPosition;
        }

        /// <summary>
        /// The simulation position the measurement was taken at.
        /// </summary>
        public SimulationPosition SimulationPosition { get; }

        public BoundingBoxf2D BoundingBox { get; set; }

        public string Text { get; set; }

        public LabelType Type { get; set; }

        public DrawnMeasurement Measurement { get; set; }

        /// <summary>
        /// A measured point in scene coordinates: the point on its object, moved to where that
        /// object is now.
        /// </summary>
        protected Vectorf GetMeasurePointInScene(int index)
        {
            Geometry geometry = Measurement.Measurement.get_Geometries(index);
            Frame transform = m_smartMeasureAccess.GetTool().GetMeasuredObjectTransform(geometry.ObjectID);
            return transform.Transform(new Vectorf(geometry.Point));
        }

        public void Dispose()
        {
            Measurement?.Dispose();
            Measurement = null;
        }
    }

    /// <summary>
    /// A label for one measured point. On a stock it also tells what the stock knows about that
    /// point.
    /// </summary>
    public class PointLabel : SmartMeasureLabel, IPointLabel
    {
        private readonly Optional<StockSurfaceInfo> m_surfaceInfo;

        public PointLabel(ISmartMeasureAccess smartMeasureAccess, SimulationPosition simulationPosition, Optional<StockSurfaceInfo> surfaceInfo)
            : base(smartMeasureAccess, simulationPosition)
        {
            m_surfaceInfo = surfaceInfo;
        }

        public Point3d<float> GetPoint()
        {
            return GetMeasurePointInScene(0);
        }

        public Optional<float> GetDeviation()
        {
            return m_surfaceInfo.HasValue ? Optional.Some(m_surfaceInfo.Value.Deviation) : Optional.None<float>();
        }

        public Optional<int> GetCutToolId()
        {
            return m_surfaceInfo.HasValue ? m_surfaceInfo.Value.ToolId : Optional.None<int>();
        }

        public Optional<bool> GetCollision()
        {
            return m_surfaceInfo.HasValue ? Optional.Some(m_surfaceInfo.Value.Collision) : Optional.None<bool>();
        }

        public Optional<int> GetCutMoveId()
        {
            return m_surfaceInfo.HasValue ? m_surfaceInfo.Value.MoveId : Optional.None<int>();
        }

        public bool GetIsPickedOnStock()
        {
            return m_surfaceInfo.HasValue;
        }
    }

    /// <summary>
    /// A label for the distance between two measured points.
    /// </summary>
    public class DistanceLabel : SmartMeasureLabel, IDistanceLabel
    {
        public DistanceLabel(ISmartMeasureAccess smartMeasureAccess, SimulationPosition simulationPosition)
            : base(smartMeasureAccess, simulationPosition)
        {
        }

        public Point3d<float> GetStart()
        {
            return GetMeasurePointInScene(0);
        }

        public Point3d<float> GetEnd()
        {
            return GetMeasurePointInScene(1);
        }

        /// <summary>
        /// End minus start, so each component is the signed distance along that axis.
        /// </summary>
        public Vectorf GetAxisDistance()
        {
            return GetMeasurePointInScene(1) - GetMeasurePointInScene(0);
        }
    }
}
