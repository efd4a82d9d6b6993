using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Simulations;

namespace MeldeRix
{
    /// <summary>
    /// Keeps the primary and secondary section plane of each stock. New planes pass through the
    /// given center (primary normal X, secondary normal Y) and start disabled; nothing in the
    /// settings or the stream switches them on, SetEnabled does. When a stock's center moves,
    /// both planes move with it, so their place relative to the stock is kept.
    /// </summary>
    public class SectionPlaneMap : ISectionPlaneMap
    {
        private class Entry
        {
            public Vectorf Center;
            public PlanePair Planes;
        }

        private readonly object m_lock = new object();
        private readonly Dictionary<StockId, Entry> m_entries = new Dictionary<StockId, Entry>();
        private readonly Color m_color;

        public SectionPlaneMap(Color color)
        {
            m_color = color;
        }

        public void CreateSectionPlanesIfNotExistOrUpdateShift(StockId stockId, Vectorf initialMeshCenter)
        {
            Vectorf center = initialMeshCenter ?? new Vectorf();
            lock (m_lock)
            {
                if (CreateSectionPlanesIfNotExist(stockId, center))
                    return;

                Entry entry = m_entries[stockId];
                if (!entry.Center.Equals(center))
                {
                    Vectorf delta = center - entry.Center;
                    // Shift is the plane's offset along its unit normal, so a moved center moves
                    // the plane by the part of the move along that normal.
                    entry.Planes.First.Shift += delta * entry.Planes.First.NormalDirection.Normalized();
                    entry.Planes.Second.Shift += delta * entry.Planes.Second.NormalDirection.Normalized();
                    entry.Center = new Vectorf(center);
                }
            }
        }

        /// <summary>
        /// A stock asked for before its planes were created gets them through the origin; a later
        /// create call then moves them to the stock's center.
        /// </summary>
        public PlanePair GetSectionPlanes(StockId stockId)
        {
            lock (m_lock)
            {
                CreateSectionPlanesIfNotExist(stockId, new Vectorf());
                return m_entries[stockId].Planes;
            }
        }

        /// <summary>
        /// Switches the primary or the secondary plane of a stock on or off; it keeps its normal,
        /// shift and colour.
        /// </summary>
        public void SetEnabled(StockId stockId, bool primary, bool enabled)
        {
            lock (m_lock)
            {
                CreateSectionPlanesIfNotExist(stockId, new Vectorf());
                Entry entry = m_entries[stockId];
                SectionPlaneDefinition plane = primary ? entry.Planes.First : entry.Planes.Second;
                plane = new SectionPlaneDefinition(plane.NormalDirection, plane.Shift, enabled, plane.Color);
                entry.Planes = primary ? new PlanePair(plane, entry.Planes.Second) : new PlanePair(entry.Planes.First, plane);
            }
        }

        private bool CreateSectionPlanesIfNotExist(StockId stockId, Vectorf center)
        {
            if (m_entries.ContainsKey(stockId))
                return false;

            m_entries.Add(stockId, new Entry
            {
                Center = new Vectorf(center),
                Planes = new PlanePair(CreatePlane(Vectorf.UnitX, center), CreatePlane(Vectorf.UnitY, center)),
            });
            return true;
        }

        private SectionPlaneDefinition CreatePlane(Vectorf normal, Vectorf center)
        {
            return new SectionPlaneDefinition(new Vectorf(normal), center * normal, false, m_color);
        }
    }
}
