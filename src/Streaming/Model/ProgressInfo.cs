/*
 * Empty data-contract base that progress types such as WelrivikProgressInfo extend.
 */
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class ProgressInfo
    {
        public ProgressInfo() { }
    }
}
