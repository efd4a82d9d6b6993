/*
 * Serializable clamp instruction: a clamp state, jaw positions as axis values, and a spindle
 * subtree name.
 */
using System;
using System.Collections.Generic;

namespace MeldeRix
{
    [Serializable]
    public class ClampCommand
    {
        public ClampState State { get; set; }
        public List<AxisValue> JawPositions { get; set; }
        public string SpindleSubtree { get; set; }
    }
}
