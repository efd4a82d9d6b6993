using System;

namespace MeldeRix
{
    /// <summary>
    /// This class is used as a parameter in the IRunSvc::RunStatus callback to command a ToolChange to be performed.
    /// </summary> 
    [Serializable]
    public class ToolChangeInfo
    {
        /// <summary>
        /// Set true to request a tool change, waiting ToolChangeDelay.
        /// </summary>
        public bool ToolChangeState;
        public TimeSpan ToolChangeDelay;
    }
}
