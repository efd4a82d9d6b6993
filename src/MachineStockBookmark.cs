/*
 * Stock snapshot that holds verifier data per chunk, with each chunk's entry optional.
 */
using System.Collections.Generic;
using MeldeRix.Util;

namespace MeldeRix
{
    public class MachineStockBookmark : IStockBookmark
    {
        public MachineStockBookmark(IEnumerable<Optional<byte[]>> chunkVerifierData)
        {
            ChunkVerifierData = chunkVerifierData;
        }
        public IEnumerable<Optional<byte[]>> ChunkVerifierData { get; }
    }
}
