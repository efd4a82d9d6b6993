/*
 * Stock snapshot that holds a single byte array of verifier data.
 */
namespace MeldeRix
{
    public class VerifyStockBookmark : IStockBookmark
    {
        public VerifyStockBookmark(byte[] verifierData)
        {
            VerifierData = verifierData;
        }
        public byte[] VerifierData { get; }
    }
}
