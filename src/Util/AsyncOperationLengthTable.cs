/*
 * Hides the base lookup with a same-signature method that just awaits the base result for an
 * operation index.
 */
using System.Threading.Tasks;
using MeldeRix.Util;

namespace MeldeRix.Util
{
    public class AsyncOperationLengthTable : AsyncResultTable<int, OperationLengthData>, IAsyncOperationLengthTable
    {
        public new async Task<OperationLengthData> GetResult(int opIdx)
        {
            return await base.GetResult(opIdx);
        }
    }
}
