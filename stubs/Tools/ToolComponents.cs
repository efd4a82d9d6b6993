// Stand-in for the maker's tool-model library (holders and arbors): small working replacement written from the project's calls.
using System.IO;
using System.Linq;

namespace MeldeRix
{
    /// <summary>
    /// A tool holder: a profile revolved around Z, given as (radius, height) points from bottom to
    /// top in its own unit. A tool places it on top of its arbor.
    /// </summary>
    public class ToolHolder
    {
        private readonly Point2d<double>[] profile;

        public ToolHolder(Unit units, params Point2d<double>[] profile)
        {
            Units = units;
            this.profile = (profile ?? new Point2d<double>[0]).Select(p => new Point2d<double>(p.X, p.Y)).ToArray();
        }

        internal Unit Units { get; }

        internal ToolPart CreatePart(Unit toolUnits, double baseZ)
        {
            return ToolComponentProfile.CreatePart(ToolPartFlags.Holder, profile, Units, toolUnits, baseZ);
        }

        internal void Write(BinaryWriter writer)
        {
            ToolComponentProfile.Write(writer, Units, profile);
        }

        internal static ToolHolder Read(BinaryReader reader)
        {
            var units = (Unit)reader.ReadInt32();
            return new ToolHolder(units, ToolComponentProfile.ReadPoints(reader));
        }
    }

    /// <summary>
    /// A tool arbor (adapter) between the tool's shaft and its holder: a profile revolved around
    /// Z, given as (radius, height) points from bottom to top in its own unit; none for an empty
    /// arbor.
    /// </summary>
    public class ToolArbor
    {
        private readonly Point2d<double>[] profile;

        public ToolArbor(Unit units, params Point2d<double>[] profile)
        {
            Units = units;
            this.profile = (profile ?? new Point2d<double>[0]).Select(p => new Point2d<double>(p.X, p.Y)).ToArray();
        }

        internal Unit Units { get; }

        internal ToolPart CreatePart(Unit toolUnits, double baseZ)
        {
            return ToolComponentProfile.CreatePart(ToolPartFlags.Arbor, profile, Units, toolUnits, baseZ);
        }

        internal void Write(BinaryWriter writer)
        {
            ToolComponentProfile.Write(writer, Units, profile);
        }

        internal static ToolArbor Read(BinaryReader reader)
        {
            var units = (Unit)reader.ReadInt32();
            return new ToolArbor(units, ToolComponentProfile.ReadPoints(reader));
        }
    }
}
