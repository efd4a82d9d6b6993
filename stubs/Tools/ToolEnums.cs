// Stand-in for the maker's tool-model library (part selectors): small working replacement written from the project's calls.
using System;

namespace MeldeRix
{
    /// <summary>
    /// Parts of a tool, stacked along +Z from the tip: flute (cutting), shoulder, shaft, arbor,
    /// holder. The lower tool is the cutting tool (flute and shoulder), the upper tool the shaft
    /// and arbor.
    /// </summary>
    [Flags]
    public enum ToolPartFlags
    {
        Flute = 1,
        Shoulder = 2,
        Shaft = 4,
        Arbor = 8,
        Holder = 16,
        Tool = Flute | Shoulder,
        LowerTool = Tool,
        UpperTool = Shaft | Arbor,
        All = Tool | UpperTool | Holder,
    }

    /// <summary>Which parts <see cref="Tool.CreateToolMeshF"/> meshes.</summary>
    public enum ToolMeshType
    {
        /// <summary>The cutting tool: flute and shoulder.</summary>
        Tool,
        /// <summary>The cutting tool as drawn: flute and shoulder.</summary>
        Flute,
        /// <summary>Only the cutting flute, without the non-cutting shoulder.</summary>
        NoNonCuttingGeometry,
        Shaft,
        /// <summary>The shaft, as the renderers name it.</summary>
        Shank,
        /// <summary>The arbor.</summary>
        Adapter,
        Holder,
        /// <summary>Every part.</summary>
        AllAdditive,
    }

    /// <summary>Tool parts as the machine simulation addresses them; one value can name several.</summary>
    [Flags]
    public enum ToolPartType
    {
        Flute = 1,
        Shaft = 2,
        Arbor = 4,
        Holder = 8,
        /// <summary>The cutting part, the same as <see cref="Flute"/>.</summary>
        Tool = Flute,
        All = Flute | Shaft | Arbor | Holder,
    }
}
