/*
 * Serializable command holding a list of rotation axis names.
 */
using System;
using System.Collections.Generic;

namespace MeldeRix
{
    [Serializable]
    public class ShortestPathRotationCommand
    {
        public List<String> RotationAxis { get; set; }
    }
}
