using System;

namespace MeldeRix
{
    /// <summary>
    /// This class is used as a parameter in the IRunSvc::RunStatus callback to report the progress of the current G-code program.
    /// </summary>
    [Serializable]
    public class ProgressInfo
    {
    }
}
