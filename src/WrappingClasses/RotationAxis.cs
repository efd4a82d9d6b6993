/*
 * Records whether a rotation axis node moves the head or the table.
 */
namespace MeldeRix.WrappingClasses
{

  public class RotationAxis
  {
    public AxisType Type { get; set; }
    public MeldeRix.CNCSim.RotationAxisNode AxisNode { get; set; }

    public enum AxisType
    {
      Head = 0,
      Table = 1
    }
  }
}
