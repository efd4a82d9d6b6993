/*
 * Serializable base class that holds only the integer tool number.
 */
using System;

namespace MeldeRix
{
    [Serializable]
    public class ToolInfoBase
    {
        public int ToolNumber;
    }
}
