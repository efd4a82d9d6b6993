/*
 * Serializable IAxisGroup with a name and axis names in machine order, without the stream id of
 * ArmOrTurretAxisGroup.
 */
using System;
using System.Collections.Generic;

namespace MeldeRix
{
    [Serializable]
    public class SpindleAxisGroup : IAxisGroup
    {
        public string GroupName { get; set; }
        public IEnumerable<string> AxesInOrderAsFoundInMachine { get; set; }
    }
}
