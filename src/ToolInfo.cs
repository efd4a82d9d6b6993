using System;
using System.Drawing;
using MeldeRix.Util;

namespace MeldeRix
{
    [Serializable]
    public class ToolInfo : ToolInfoBase
    {
        public float ToolLengthCompensation;

        public AggregateToolTypes AggregateToolType;

        public Point2d<float> ToolOffsetOnHolder;
        public Point3d<float> ToolpathRenderingOffset;

        //used to track if all drills with the same tool number should be displayed as drawn or if they should be hidden
        public int DrillIndex;

        public Serializable<Contour2df> ToolProfile;
        public Serializable<Contour2df> HolderProfile;

        // colors for none-cutting area, shaft area, arbor
        public Color CuttingPartColor;
        public Color ShaftColor;
        public Color ArborColor;
        public Color HolderColor;
        public string ToolLabel;

        public bool ActiveOperationCuttingTool;

        public bool IsAdditive;

        /// <summary>
        /// Same number means same tool, whatever the profiles or colours; throws on a null
        /// argument.
        /// </summary>
        public virtual bool IsTheSameTool(ToolInfo t1)
        {
            return (ToolNumber == t1.ToolNumber);
        }

        public virtual bool HasNumber(int newToolNumber)
        {
            return ToolNumber == newToolNumber;
        }
    }
}
