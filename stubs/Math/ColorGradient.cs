// Stand-in for the maker's graphics library (background colour gradient): small working replacement written from the project's calls.
using System;
using System.Drawing;
using System.Runtime.Serialization;

namespace MeldeRix
{
    /// <summary>Direction of a colour gradient.</summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public enum ColorGradientType
    {
        [EnumMember] Horizontal,
        [EnumMember] Vertical,
        [EnumMember] Diagonal,
    }

    /// <summary>A two-colour gradient, from the start colour to the end colour.</summary>
    [Serializable]
    [DataContract(Namespace = "UBVS")]
    public class ColorGradient
    {
        public ColorGradient()
        {
        }

        public ColorGradient(ColorGradientType type, Color startColor, Color endColor)
        {
            Type = type;
            StartColor = startColor;
            EndColor = endColor;
        }

        [DataMember] public ColorGradientType Type { get; set; }
        [DataMember] public Color StartColor { get; set; }
        [DataMember] public Color EndColor { get; set; }

        public override string ToString()
        {
            return $"{Type} {StartColor.Name}->{EndColor.Name}";
        }
    }
}
