using System;

namespace MeldeRix
{
    /// <summary>
    /// This class is used to exchange settings between TalroRix and MachSim.
    /// </summary>
    [Serializable]
    public class ExternalSettings
    {
        public bool TrueThreadMode;
        public bool AdvancedToolPathDisplay;

        /// <summary>
        /// Diagnostic text only.
        /// </summary>
        public override string ToString()
        {
            return string.Format("TrueThreadMode={0} AdvancedToolPathDisplay={1}", TrueThreadMode, AdvancedToolPathDisplay);
        }
    }
}
