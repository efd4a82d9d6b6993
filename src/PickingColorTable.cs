using System;
using System.Collections.Generic;
using System.Drawing;
using MeldeRix.Graphics.OpenGL;

namespace MeldeRix
{
    /// <summary>
    /// Gives every object drawn in a picking pass an id of its own, encoded as a colour, and maps
    /// the id read back under the mouse to the object again. Ids start after the reserved ones, so
    /// id 0 (black, the cleared background) never names an object. Entries live as long as the
    /// table.
    /// </summary>
    public class PickingColorTable : IPickingColorTable
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<object, int> m_ids = new Dictionary<object, int>();
        private readonly Dictionary<int, object> m_items = new Dictionary<int, object>();
        private int m_nextId = OpenGLUtilities.FirstUnreservedId;

        /// <summary>
        /// The same object (by Equals) always gets the same colour.
        /// </summary>
        public Color GetPickingColor(object obg)
        {
            if (obg == null)
                throw new ArgumentNullException(nameof(obg));

            lock (m_lock)
            {
                if (!m_ids.TryGetValue(obg, out int id))
                {
                    id = m_nextId++;
                    m_ids.Add(obg, id);
                    m_items.Add(id, obg);
                }
                return OpenGLUtilities.IdToColor(id);
            }
        }

        /// <summary>
        /// Returns null for an id no object was given.
        /// </summary>
        public object GetItem(int id)
        {
            lock (m_lock)
            {
                m_items.TryGetValue(id, out object item);
                return item;
            }
        }
    }
}
