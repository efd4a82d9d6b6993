using System;
using System.Resources;

namespace MeldeRix
{
    /// <summary>
    /// This class is used to exchange display color options between TalroRix and MachSim.
    /// </summary>
    [Serializable]
    public class DisplayColors
    {
        public System.Drawing.Color collisionColor;
        public System.Drawing.Color sectionPlaneColor;
        
        /// <summary>
        /// Diagnostic text only; nothing parses it back.
        /// </summary>
        public override string ToString()
        {
            return string.Format("CollisionColor={0} SectionPlaneColor={1}", collisionColor, sectionPlaneColor);
        } 
    }
}
