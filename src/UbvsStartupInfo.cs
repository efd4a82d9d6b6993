using System;

namespace MeldeRix
{
    /// <summary>
    /// This class is used as a parameter in the UbvsStartup call for exchanging settings between TalroRix and MachSim.
    /// </summary>
    [Serializable]
    public class UbvsStartupInfo
    {
        /// <summary>
        /// Startup flags passed once in UbvsStartup.
        /// </summary>
        public bool clearCachedOperations;
        public bool IOFFlavour;
        public bool ATFMode;
    }
}
