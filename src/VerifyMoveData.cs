/*
 * Clonable bundle describing one move: the base CNCData, plus optional arc, rotary, threading and
 * upper wire holder data, and a wire holder axis vector.
 */
using MeldeRix.Util;
using System;

namespace MeldeRix
{
    [Serializable]
    public class VerifyMoveData : TriviallyClonable<VerifyMoveData>
    {
        public CNCData CNCData { get; set; }
        public Optional<ArcData> ArcData { get; set; }
        public Optional<RotaryData> RotaryData { get; set; }
        public Optional<ThreadingData> ThreadingData { get; set; }
        public Optional<CNCData> UpperWireHolderCNCData { get; set;}
        public Vectorf WireHolderAxis { get; set; }
    }
}
