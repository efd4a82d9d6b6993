/*
 * Data contract for an arc command that names a stock and a tool and gives the arc center, the
 * plane normal and an optional sweep. It can be built from the older V39 shape.
 */
namespace MeldeRix.Streaming.Model
{
    using System.Runtime.Serialization;
    using History;
    using Util;

    [DataContract(Namespace = XmlSerializeStrategy.Namespace)]
    [NewVersionOf(typeof(History.V39.ArcCommand))]
    public class ArcCommand : TriviallyClonable<ArcCommand>, IConvertibleFrom<History.V39.ArcCommand>
    {
        /// <summary>
        /// Copies the four fields that V39 has in common with this version. ArcSweep is not set
        /// here, so it keeps its default value.
        /// </summary>
        public void ConvertFrom(History.V39.ArcCommand source)
        {
            StockName = source.StockName;
            ToolName = source.ToolName;
            ArcCenter = source.ArcCenter;
            PlaneNormal = source.PlaneNormal;
        }

        [DataMember]
        public string StockName { get; set; }

        [DataMember]
        public string ToolName { get; set; }

        [DataMember]
        public Vectorf ArcCenter { get; set; }

        [DataMember]
        public Vectorf PlaneNormal { get; set; }

        [DataMember]
        public Optional<float> ArcSweep { get; set; }
    }
}
