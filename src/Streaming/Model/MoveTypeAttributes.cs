/*
 * Groups the display settings for one move type: line display attributes, an enabled flag that
 * defaults to true, and a display name.
 */
using System;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class MoveTypeAttributes
    {
        [DataMember]
        public LineDisplayAttributes LineDisplayAttributes = new LineDisplayAttributes();
        [DataMember]
        public bool IsEnabled = true;
        [DataMember]
        public string DisplayName = string.Empty;

        public MoveTypeAttributes() { }

        public override string ToString()
        {
            // For example, DisplayName "Rapid" with the flag enabled gives "Rapid IsEnabled=True "
            // followed by the line attributes' own text.
            return string.Format("{0} IsEnabled={1} {2}", DisplayName, IsEnabled, this.LineDisplayAttributes.ToString());
        }
    }
}
