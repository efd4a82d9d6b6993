/*
 * Serializable entry pairing two object names with a KindOfIgnorance; IOFMoveAttributes holds a
 * list of these.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class PairAndKindOfIgnorance
    {
        public KindOfIgnorance Kind { get; set; }

        public string ObjectNameOne { get; set; }

        public string ObjectNameTwo { get; set; }
    }
}
