/*
 * Adds extra state to the bookmark types: IOFBookmark copies the position and stock snapshots from
 * an existing bookmark and adds named axis values, while IOFStockBookmark carries its base's
 * verifier data plus several transformation matrices and an optional mesh and matrix.
 */
using MeldeRix.Simulations;
using MeldeRix.Util;
using System.Collections.Generic;

namespace MeldeRix
{
    public class IOFBookmark : Bookmark
    {
        /// <summary>
        /// The original's Stocks dictionary is passed on as the same reference, not rebuilt, so
        /// both bookmarks refer to one dictionary.
        /// </summary>
        public IOFBookmark(IBookmark originalBookmark, IReadOnlyDictionary<string, float> additionalAxisValues)
            : base(originalBookmark.SimulationPosition, originalBookmark.Stocks)
        {
            AdditionalAxisValues = additionalAxisValues;
        }

        public IReadOnlyDictionary<string, float> AdditionalAxisValues { get; }
    }

    public class IOFStockBookmark : VerifyStockBookmark
    {
        public IOFStockBookmark(
            byte[] verifierData,
            TransformationMatrixManaged workpieceAdapterMatrix,
            TransformationMatrixManaged headMatrix,
            TransformationMatrixManaged stockMatrix,
            Optional<Meshf> workpieceMesh,
            Optional<TransformationMatrixManaged> workpieceMatrix)
            : base(verifierData)
        {
            WorkpieceAdapterMatrix = workpieceAdapterMatrix;
            HeadMatrix = headMatrix;
            StockMatrix = stockMatrix;
            WorkpieceMesh = workpieceMesh;
            WorkpieceMatrix = workpieceMatrix;
        }
        
        public TransformationMatrixManaged WorkpieceAdapterMatrix { get; }
        public TransformationMatrixManaged HeadMatrix { get; }
        public TransformationMatrixManaged StockMatrix { get; }
        public Optional<Meshf> WorkpieceMesh { get; }
        public Optional<TransformationMatrixManaged> WorkpieceMatrix { get; }
    }
}
