// Stand-in for the maker's material-removal (verification) engine: batched linear move, plain stand-in written from the project's calls.
namespace MeldeRix.ExperimentalMoves
{
    /// <summary>One linear cut handed to the engine in a batch, carrying its own move id and rapid flag.</summary>
    public struct LinearMove
    {
        public Frame start;
        public Frame end;
        public bool rapid;
        public float moveID;
    }
}
