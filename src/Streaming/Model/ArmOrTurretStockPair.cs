/*
 * Serializable value pair that links a stream name to a stock name. Both are public fields, and
 * the two-argument constructor sets them.
 */
namespace MeldeRix.Streaming.Model
{
    using System;
    using System.Runtime.Serialization;

    [System.Serializable]
    [DataContract(Namespace = Streaming.XmlSerializeStrategy.Namespace)]
    public struct ArmOrTurretStockPair
    {
        [DataMember] public string Stream;
        [DataMember] public string Stock;

        public ArmOrTurretStockPair(string stream, string stock)
        {
            Stream = stream;
            Stock = stock;
        }
    }
}
