/*
 * Serializable command that names a stock transfer's source and target as plain strings.
 */
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [System.Serializable]
    [DataContract(Namespace = "UBVS")]
    public class StockTransferCommand
    {
        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public string Target { get; set; }
    }
}
