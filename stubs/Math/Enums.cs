// Stand-in for the maker's math library (units, angle units, axes): small working replacement written from the project's calls.
using System;
using System.Runtime.Serialization;

namespace MeldeRix
{
    /// <summary>Length unit of a model, a mesh or a tool.</summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public enum Unit
    {
        [EnumMember] mm = 0,
        [EnumMember] INCH = 1,
        Millimeter = mm,
    }

    /// <summary>Unit of an angle given to a rotation.</summary>
    public enum AngleUnit
    {
        Degree,
        Rad,
    }

    /// <summary>A coordinate axis.</summary>
    public enum Axis
    {
        X,
        Y,
        Z,
    }
}
