// Stand-in for the maker's tool-model library (tool kinds: revolved, extruded, saw, wire): small working replacement written from the project's calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MeldeRix
{
    /// <summary>A tool whose cutting part is revolved around the spindle axis (Z).</summary>
    public abstract class RevolvedTool : Tool
    {
        private protected RevolvedTool(double diameter, ToolHolder holder, ToolArbor arbor, Unit units)
            : base(holder, arbor, units)
        {
            Diameter = diameter;
        }

        private protected double Diameter { get; }

        /// <summary>The cutting diameter.</summary>
        public double GetToolDiameter()
        {
            return Diameter;
        }
    }

    /// <summary>
    /// A flat end mill: a cylinder of the diameter whose first fluteLength from the tip cuts
    /// (flute) and whose rest up to overallLength is the shaft; arbor and holder sit on top.
    /// </summary>
    public class EndMill : RevolvedTool
    {
        private readonly double fluteLength;
        private readonly double overallLength;

        public EndMill(double diameter, ToolHolder holder, double fluteLength, double overallLength, ToolArbor arbor, Unit units)
            : base(diameter, holder, arbor, units)
        {
            this.fluteLength = fluteLength;
            this.overallLength = overallLength;
        }

        private protected override IEnumerable<ToolPart> CreateLowerParts()
        {
            double r = Diameter / 2;
            yield return ToolPart.Cylinder(ToolPartFlags.Flute, r, 0, fluteLength);
            yield return ToolPart.Cylinder(ToolPartFlags.Shaft, r, fluteLength, overallLength);
        }

        private protected override void WriteDimensions(BinaryWriter writer)
        {
            writer.Write(Diameter);
            writer.Write(fluteLength);
            writer.Write(overallLength);
        }

        internal static EndMill Read(BinaryReader reader, ToolHolder holder, ToolArbor arbor, Unit units)
        {
            double diameter = reader.ReadDouble();
            double fluteLength = reader.ReadDouble();
            double overallLength = reader.ReadDouble();
            return new EndMill(diameter, holder, fluteLength, overallLength, arbor, units);
        }
    }

    /// <summary>
    /// A tool whose cutting part is a closed (x, z) profile extruded along Y by the thickness,
    /// centred on y = 0 (turning inserts, broaches); arbor and holder sit above the profile.
    /// </summary>
    public class ExtrudedTool : Tool
    {
        private readonly Point2d<double>[] profile;
        private readonly double thickness;

        public ExtrudedTool(IEnumerable<Point2d<double>> profile, double thickness, ToolHolder holder, ToolArbor arbor, Unit units)
            : base(holder, arbor, units)
        {
            this.profile = profile.Select(p => new Point2d<double>(p.X, p.Y)).ToArray();
            this.thickness = thickness;
        }

        private protected override IEnumerable<ToolPart> CreateLowerParts()
        {
            yield return ToolPart.Extruded(ToolPartFlags.Flute, profile, thickness);
        }

        private protected override void WriteDimensions(BinaryWriter writer)
        {
            writer.Write(thickness);
            ToolComponentProfile.WritePoints(writer, profile);
        }

        internal static ExtrudedTool Read(BinaryReader reader, ToolHolder holder, ToolArbor arbor, Unit units)
        {
            double thickness = reader.ReadDouble();
            return new ExtrudedTool(ToolComponentProfile.ReadPoints(reader), thickness, holder, arbor, units);
        }
    }

    /// <summary>A circular saw blade: a disc of the diameter and thickness from z = 0 up.</summary>
    public class GenericSawingTool : Tool
    {
        private readonly double diameter;
        private readonly double thickness;

        public GenericSawingTool(double diameter, double thickness, ToolHolder holder, ToolArbor arbor, Unit units)
            : base(holder, arbor, units)
        {
            this.diameter = diameter;
            this.thickness = thickness;
        }

        private protected override IEnumerable<ToolPart> CreateLowerParts()
        {
            yield return ToolPart.Cylinder(ToolPartFlags.Flute, diameter / 2, 0, thickness);
        }

        private protected override void WriteDimensions(BinaryWriter writer)
        {
            writer.Write(diameter);
            writer.Write(thickness);
        }

        internal static GenericSawingTool Read(BinaryReader reader, ToolHolder holder, ToolArbor arbor, Unit units)
        {
            double diameter = reader.ReadDouble();
            double thickness = reader.ReadDouble();
            return new GenericSawingTool(diameter, thickness, holder, arbor, units);
        }
    }

    /// <summary>
    /// A chain saw: a bar barLength long along Z from the tip, barWidth wide along X and
    /// thickness thick along Y, centred on the axis.
    /// </summary>
    public class ChainSawTool : Tool
    {
        private readonly double barLength;
        private readonly double barWidth;
        private readonly double thickness;

        public ChainSawTool(double barLength, double barWidth, double thickness, ToolHolder holder, ToolArbor arbor, Unit units)
            : base(holder, arbor, units)
        {
            this.barLength = barLength;
            this.barWidth = barWidth;
            this.thickness = thickness;
        }

        private protected override IEnumerable<ToolPart> CreateLowerParts()
        {
            double w = barWidth / 2;
            yield return ToolPart.Extruded(ToolPartFlags.Flute, new[]
            {
                new Point2d<double>(-w, 0),
                new Point2d<double>(w, 0),
                new Point2d<double>(w, barLength),
                new Point2d<double>(-w, barLength),
            }, thickness);
        }

        private protected override void WriteDimensions(BinaryWriter writer)
        {
            writer.Write(barLength);
            writer.Write(barWidth);
            writer.Write(thickness);
        }

        internal static ChainSawTool Read(BinaryReader reader, ToolHolder holder, ToolArbor arbor, Unit units)
        {
            double barLength = reader.ReadDouble();
            double barWidth = reader.ReadDouble();
            double thickness = reader.ReadDouble();
            return new ChainSawTool(barLength, barWidth, thickness, holder, arbor, units);
        }
    }

    /// <summary>
    /// A wire-EDM wire of the diameter. Its cutting part runs wireLength to each side of the
    /// origin (z from -wireLength to +wireLength): RenderableWireToolFluteMesh scales it along Z
    /// by (current / wireLength) / 2 and moves it up by current / 2, so that it spans 0..current.
    /// The wire holders are separate tools.
    /// </summary>
    public class WireTool : Tool
    {
        private readonly double wireDiameter;
        private readonly double wireLength;

        public WireTool(double wireDiameter, double wireLength, Unit units)
            : base(null, null, units)
        {
            this.wireDiameter = wireDiameter;
            this.wireLength = wireLength;
        }

        public double GetWireDiameter()
        {
            return wireDiameter;
        }

        public double GetWireLength()
        {
            return wireLength;
        }

        private protected override IEnumerable<ToolPart> CreateLowerParts()
        {
            yield return ToolPart.Cylinder(ToolPartFlags.Flute, wireDiameter / 2, -wireLength, wireLength);
        }

        private protected override void WriteDimensions(BinaryWriter writer)
        {
            writer.Write(wireDiameter);
            writer.Write(wireLength);
        }

        internal static WireTool Read(BinaryReader reader, ToolHolder holder, ToolArbor arbor, Unit units)
        {
            double wireDiameter = reader.ReadDouble();
            double wireLength = reader.ReadDouble();
            return new WireTool(wireDiameter, wireLength, units);
        }
    }
}
