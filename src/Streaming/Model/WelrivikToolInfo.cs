/*
 * Extends ToolInfo with a slot number and a tool name, and bases tool identity on the slot number.
 */
using MeldeRix.Util;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace MeldeRix.Streaming.Model
{
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class WelrivikToolInfo : ToolInfo
    {
        #region DataContractMembers
        [DataMember]
        public int ToolSlotNo;
        [DataMember]
        public string ToolName = string.Empty;
        #endregion

        public override bool IsTheSameTool(ToolInfo t1)
        {
            // Two tools are the same only when the other tool is also a WelrivikToolInfo with the
            // same slot and the base comparison agrees. The type test comes first, so the cast
            // cannot fail.
            return t1 is WelrivikToolInfo && ToolSlotNo == ((WelrivikToolInfo)t1).ToolSlotNo && base.IsTheSameTool(t1);
        }
        public override bool HasNumber(int newToolNumber)
        {
            // Matches against ToolSlotNo, not the inherited ToolNumber that ToString prints.
            return ToolSlotNo == newToolNumber;
        }

        #region constructors
        public WelrivikToolInfo() : base()
        {
        }
        #endregion
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ID={0} Name={1}", ToolNumber, this.ToolName.Length != 0 ? "\"" + this.ToolName + "\"" : "N/A");
            return sb.ToString();
        }
    }
}
