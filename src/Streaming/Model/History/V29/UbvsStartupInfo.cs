using System;
using Runtime = System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model.History.V29
{
    /// <summary>
    /// KnownType lets a WelrivikStartupInfo be deserialized where a UbvsStartupInfo is declared.
    /// </summary>
    [Serializable]
    [Runtime.DataContract(Namespace = "UBVS")]
    [Runtime.KnownType(typeof(WelrivikStartupInfo))]
    public class UbvsStartupInfo
    {
        [Runtime.DataMember]
        public bool clearCachedOperations;

        [Runtime.DataMember]
        public bool IOFFlavour;
    }
}
