// Stand-in for the maker's visualisation framework (display overrides and section plane options
// of the machine view): plain stand-in written from the project's calls.
using System.Drawing;

namespace MeldeRix.CNCSimVisualization
{
    /// <summary>
    /// A colour that replaces a node's own while Rgb is set (Alpha from 0 to 1); empty means none.
    /// </summary>
    public class OverrideColor
    {
        public float Alpha { get; set; }

        public Color? Rgb { get; set; }
    }

    /// <summary>
    /// What the view model draws a node with instead of its display info.
    /// </summary>
    public class OverrideGeometryDisplayInfo
    {
        public OverrideColor Color { get; set; } = new OverrideColor();
    }

    /// <summary>
    /// One section plane: normal·x = Shift; the side the normal points to is cut away.
    /// </summary>
    public class SectionPlaneConfiguration
    {
        public SectionPlaneConfiguration(Vectorf normalDirection)
        {
            NormalDirection = normalDirection;
        }

        public Vectorf NormalDirection { get; }

        public bool IsSectionPlaneEnabled { get; set; }

        public float Shift { get; set; }

        public bool FillSection { get; set; }

        public Color SectionColor { get; set; }
    }

    public class SectionPlanesOptions
    {
        public SectionPlaneConfiguration FirstSectionConfiguration { get; set; }

        public SectionPlaneConfiguration SecondSectionConfiguration { get; set; }

        public bool AddHalfSpaces { get; set; }
    }
}
