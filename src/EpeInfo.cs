using System;

namespace MeldeRix
{
    /// <summary>
    /// This class is used as a parameter in the UbvsStartup call for exchanging version info between TalroRix and MachSim.
    /// </summary>  
    [Serializable]
    public class EpeInfo
    {
        /// <summary>
        /// Defaults to empty rather than null so formatting never meets a null.
        /// </summary>
        public string BuildVersion = string.Empty;
        public string BuildDate = string.Empty;
    }
}
