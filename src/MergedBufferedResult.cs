/*
 * Accumulates buffered results for one move by OR-ing their verification and material-removed
 * values, so a value set by any merged result stays set.
 */
namespace MeldeRix
{
    public class MergedBufferedResult
    {
        public MergedBufferedResult(BufferedResult firstResult)
        {
            // MoveId comes from the first result only; neither Merge overload reads or checks the
            // incoming MoveId.
            MoveId = firstResult.MoveId;

            Merge(firstResult);
        }

        public float MoveId { get; }

        public VerificationResult MergedResult { get; private set; }
        public bool MergedMaterialRemoved { get; private set; }

        public void Merge(BufferedResult result)
        {
            MergedResult |= result.Result;
            MergedMaterialRemoved |= result.MaterialRemoved;
        }

        public void Merge(MergedBufferedResult result)
        {
            MergedResult |= result.MergedResult;
            MergedMaterialRemoved |= result.MergedMaterialRemoved;
        }
    }
}
