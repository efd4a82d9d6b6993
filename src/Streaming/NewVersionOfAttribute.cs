using System;

namespace MeldeRix.Streaming
{
  /// <summary>
  /// Denotes the most current class name replacing an old class.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum, AllowMultiple = false, Inherited = false)]
  public class NewVersionOfAttribute : Attribute
  {
    /// <summary>
    /// replacedType is the immediately preceding version. ForwardConverter allows only one
    /// successor per replaced type.
    /// </summary>
    public NewVersionOfAttribute(Type replacedType)
    {
      this.ReplacedType = replacedType;
    }

    public Type ReplacedType { get; private set; }
  }
}
