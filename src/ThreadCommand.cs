/*
 * Serializable thread command: pitch and offset plus the names of the spindle and translation axes
 * used.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class ThreadCommand
    {
        public float Pitch { get; set; }
        public float Offset { get; set; }
        public string ThreadSpindleAxis { get; set; }
        public string ThreadTranslationAxis { get; set; }
    }
}
