/*
 * A move with optional move info and its move flags.
 */
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;

namespace MeldeRix {
    public interface IMove {
        Optional<MoveInfo> MoveInfo { get; }
        MoveFlags Flags { get; }
    }
}
