/*
 * Holds two edge-display switches as a value type, with equality and hashing based only on those
 * two flags.
 */
namespace MeldeRix
{
    public struct VerifierRenderOptions
    {
        public bool ShowEdges { get; set; }
        public bool ShowColorEdges { get; set; }

        public VerifierRenderOptions(bool showEdges, bool showColorEdges)
        {
            this.ShowEdges = showEdges;
            this.ShowColorEdges = showColorEdges;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a boxed VerifierRenderOptions, including null, compares
            // unequal.
            if (obj is VerifierRenderOptions)
            {
                VerifierRenderOptions renderOptions = (VerifierRenderOptions)obj;
                return this.ShowEdges == renderOptions.ShowEdges && this.ShowColorEdges == renderOptions.ShowColorEdges;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Each flag sets its own bit, giving 0 to 3, for example ShowEdges alone gives 1 and
            // both flags give 3, so equal options always hash alike.
            return ((this.ShowEdges == true) ? 1 : 0) + ((this.ShowColorEdges == true) ? 2 : 0);
        }
    }
}
