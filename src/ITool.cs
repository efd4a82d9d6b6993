/*
 * A tool described by its id, its type and its tool info.
 */
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using System;

namespace MeldeRix {
    public interface ITool{
        int ToolId { get; }
        UBVSToolType Type { get; }
        ToolInfoBase ToolInfo { get; }
    }
}
