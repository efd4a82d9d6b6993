// Stand-in for the maker's tool-model library (holders and arbors): small working replacement written from the project's calls.
using System.IO;
using System.Linq;

namespace MeldeRix
{
    /// <summary>
    /// A part of a tool given as a profile revolved around Z: (radius, height) points from bottom
    /// to top in its own unit.
    /// </summary>
    public abstract class RevolvedToolComponent
    {
        private readonly Point2d<double>[] profile;
        private readonly ToolPartFlags part;

        protected RevolvedToolComponent(ToolPartFlags part, Unit units, Point2d<double>[] profile)
        {
            this.part = part;
            Units = units;
            this.profile = (profile ?? new Point2d<double>[0]).Select(p => new Point2d<double>(p.X, p.Y)).ToArray();
        }

        internal Unit Units { get; }

        internal ToolPart CreatePart(Unit toolUnits, double baseZ)
        {
            return ToolComponentProfile.CreatePart(part, profile, Units, toolUnits, baseZ);
        }

        internal void Write(BinaryWriter writer)
        {
            ToolComponentProfile.Write(writer, Units, profile);
        }
    }

    /// <summary>
    /// A tool holder; a tool places it on top of its arbor.
    /// </summary>
    public class ToolHolder : RevolvedToolComponent
    {
        public ToolHolder(Unit units, params Point2d<double>[] profile)
            : base(ToolPartFlags.Holder, units, profile)
        {
        }

        internal static ToolHolder Read(BinaryReader reader)
        {
            var units = (Unit)reader.ReadInt32();
            return new ToolHolder(units, ToolComponentProfile.ReadPoints(reader));
        }
    }

    /// <summary>
    /// A tool arbor (adapter) between the tool's shaft and its holder; no points for an empty
    /// arbor.
    /// </summary>
    public class ToolArbor : RevolvedToolComponent
    {
        public ToolArbor(Unit units, params Point2d<double>[] profile)
            : base(ToolPartFlags.Arbor, units, profile)
        {
        }

        internal static ToolArbor Read(BinaryReader reader)
        {
            var units = (Unit)reader.ReadInt32();
            return new ToolArbor(units, ToolComponentProfile.ReadPoints(reader));
        }
    }
}
