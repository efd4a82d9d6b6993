/*
 * Serializable IAxisGroup holding a group name, its axis names in the order found in the machine,
 * and a stream id.
 */
using System;
using System.Collections.Generic;

namespace MeldeRix
{
    [Serializable]
    public class ArmOrTurretAxisGroup : IAxisGroup
    {
        public string GroupName { get; set; }
        public IEnumerable<string> AxesInOrderAsFoundInMachine { get; set; }
        public int StreamId { get; set; }
    }
}
