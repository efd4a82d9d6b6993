/*
 * Clonable, serializable pair of thread pitch and offset values.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class ThreadingData:TriviallyClonable<ThreadingData>
    {
        public float Pitch { get; set; }
        public float Offset { get; set; }
    }
}
