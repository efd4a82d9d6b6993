using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.Serialization;

namespace MeldeRix.Streaming.Model
{
    /// <summary>
    /// A helper class that stores a NC Code tool with all data necessary
    /// for UBVS simulation.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class ToolInfo : ToolInfoBase, IDisposable
    {
        [DataMember]
        public Single ToolLengthCompensation;
        [DataMember]
        public AggregateToolTypes AggregateToolType;
        [DataMember]
        public Point2d<Single> ToolOffsetOnHolder;
        [DataMember]
        public Point3d<Single> ToolpathRenderingOffset;
        [DataMember]
        public Int32 DrillIndex;
        [DataMember]
        public Serializable<Contour2df> ToolProfile;
        [DataMember]
        public Serializable<Contour2df> HolderProfile;
        [DataMember]
        public Color CuttingPartColor;
        [DataMember]
        public Color ShaftColor;
        [DataMember]
        public Color ArborColor;
        [DataMember]
        public Color HolderColor;
        [DataMember]
        public string ToolLabel;
        [DataMember]
        // True if this is the cutting tool that will cause an operation in the backplot history.
        public bool ActiveOperationCuttingTool;
        [DataMember]
        public bool IsAdditive;
        [DataMember]
        public bool LatheCheckInsert;

        ~ToolInfo()
        {
            Dispose(disposing: false);
        }

        private bool disposed = false;

        // Implementation of the disposable lifecycle, (MSDN version)
        protected void Dispose(bool disposing)
        {
            // Repeated calls are no-ops, so the profiles are never disposed twice by Dispose and
            // the finalizer.
            if (!disposed)
            {
                // Only the Dispose path touches the profiles; from the finalizer they may already
                // be finalized, so only the flag is set.
                if (disposing)
                {
                    // Dispose managed resources (this is called from within Dispose)
                    ToolProfile.Value?.Dispose();
                    HolderProfile.Value?.Dispose();
                }

                disposed = true;
            }
        }

        // Implement IDisposable.
        public void Dispose()
        {
            Dispose(disposing: true);

            // After an explicit Dispose the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Tools count as the same when their numbers match; profiles, colours and offsets are not
        /// compared. A null argument throws.
        /// </summary>
        public virtual bool IsTheSameTool(ToolInfo t1)
        {
            return ToolNumber == t1.ToolNumber;
        }

        public virtual bool HasNumber(Int32 newToolNumber)
        {
            return ToolNumber == newToolNumber;
        }
    }
}
