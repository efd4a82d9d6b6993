/*
 * Supplies the start and end frames of an animation step for one stock and one tool slot, reusing
 * earlier results where it can. Each public getter picks a per-stock cache and a native frame
 * function and hands both to GetFrames. GetFrames looks up the start frame under the step's
 * from-id, reads a whole-numbered end from the calculator session's precomputed frames or
 * otherwise computes it, and stores the end frame under the to-id. Consecutive steps therefore
 * reuse the previous end as the next start. Changing the threading flag empties every cache.
 */
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using MeldeRix.Simulations;

namespace MeldeRix
{
	public class VerifyMoveFrameCache
	{
		/// <summary>
		/// Ids are floats: GetFrames treats a whole-numbered ToMoveId as precomputed in the session
		/// and computes any other value from ToMove.
		/// </summary>
		public readonly struct Step
		{
			public readonly float FromMoveId;
			public readonly float ToMoveId;
			public readonly VerifyMove FromMove;
			public readonly VerifyMove ToMove;

			public Step(float fromMoveId, float toMoveId, VerifyMove fromMove, VerifyMove toMove)
			{
				this.FromMoveId = fromMoveId;
				this.ToMoveId = toMoveId;
				this.FromMove = fromMove;
				this.ToMove = toMove;
			}
		}

		/// <summary>
		/// Holds the caches for each frame kind of one stock. BlockDrills holds one cache per tool
		/// index, paired with the z offset its frames were computed with.
		/// </summary>
		private class FrameCaches
		{
			public readonly ObjectCache<Frame, float> Normal = new ObjectCache<Frame, float>();
			public readonly ObjectCache<Frame, float> WireLower = new ObjectCache<Frame, float>();
			public readonly ObjectCache<Frame, float> WireUpper = new ObjectCache<Frame, float>();
			public readonly List<(ObjectCache<Frame, float>, float)> BlockDrills = new List<(ObjectCache<Frame, float>, float)>();
		}

		private readonly MeldeRix.Simulations.INativeVerifyMoveFunctions nativeVerifyMoveFunctions;
		private readonly Dictionary<LatheComponents, FrameCaches> stockFrameCaches = new Dictionary<LatheComponents, FrameCaches>();

		/// <summary>
		/// This flag is passed to the native threading frame call, so cached threading frames
		/// depend on its value.
		/// </summary>
		private bool newThreadingApi;

		private delegate Frame GetFrameDelegate(VerifyMove move, LatheComponents stockId);

		public VerifyMoveFrameCache(MeldeRix.Simulations.INativeVerifyMoveFunctions nativeVerifyMoveFunctions, bool newThreadingApi)
		{
			this.nativeVerifyMoveFunctions = nativeVerifyMoveFunctions;
			this.newThreadingApi = newThreadingApi;
		}

		public void UpdateNewThreadingApiFlag(bool flag)
		{
			this.newThreadingApi = flag;
			// Frames cached under the old flag would otherwise be reused for threading steps, so
			// the caches of all stocks are dropped.
			this.stockFrameCaches.Clear();
		}

		public void GetNormalFrames(
			VerifyMoveFrameCalculator.IResult calculatorSession,
			LatheComponents stockId,
			Step step,
			int toolIdx,
			out Frame from,
			out Frame to)
		{
			FrameCaches caches = GetStockFrameCaches(stockId);

			GetFrames(
				caches.Normal,
				calculatorSession,
				toolIdx,
				stockId,
				step,
				(move, stock) => nativeVerifyMoveFunctions.GetFrame(move, stock),
				out from,
				out to);
		}

		public void GetWireUpperHolderFrames(
			VerifyMoveFrameCalculator.IResult calculatorSession,
			LatheComponents stockId,
			Step step,
			int toolIdx,
			out Frame from,
			out Frame to)
		{
			FrameCaches caches = GetStockFrameCaches(stockId);

			GetFrames(
				caches.WireUpper,
				calculatorSession,
				toolIdx,
				stockId,
				step,
				(move, stock) => nativeVerifyMoveFunctions.GetWireHolderFrame(move, stock, isUpper: true),
				out from,
				out to);
		}

		public void GetWireLowerHolderFrames(
			VerifyMoveFrameCalculator.IResult calculatorSession,
			LatheComponents stockId,
			Step step,
			int toolIdx,
			out Frame from,
			out Frame to)
		{
			FrameCaches caches = GetStockFrameCaches(stockId);

			GetFrames(
				caches.WireLower,
				calculatorSession,
				toolIdx,
				stockId,
				step,
				(move, stock) => this.nativeVerifyMoveFunctions.GetWireHolderFrame(move, stock, isUpper: false),
				out from,
				out to);
		}

		public void GetBlockDrillFrames(
			VerifyMoveFrameCalculator.IResult calculatorSession,
			LatheComponents stockId,
			Step step,
			int toolIdx,
			Point2d<float> offset,
			float zOffset,
			out Frame from,
			out Frame to)
		{
			FrameCaches caches = GetStockFrameCaches(stockId);

			// Grows the list until toolIdx is a valid index. New slots record the current offset,
			// so the first call for a slot never clears it. Example: with Count 1 and toolIdx 2,
			// two slots are added.
			while (caches.BlockDrills.Count <= toolIdx)
			{
				caches.BlockDrills.Add((new ObjectCache<Frame, float>(), zOffset));
			}

			(ObjectCache<Frame, float> cache, float lastZOffset) = caches.BlockDrills[toolIdx];
			// A changed enable offset makes the cached frames stale. The stored offset is
			// updated to the current one.
			if (lastZOffset != zOffset)
			{
				cache.Clear();
				caches.BlockDrills[toolIdx] = (cache, zOffset);
			}

			GetFrames(
				cache,
				calculatorSession,
				toolIdx,
				stockId,
				step,
				(move, stock) => nativeVerifyMoveFunctions.GetBlockDrillFrame(move, stock, offset, zOffset),
				out from,
				out to);
		}

		public void GetThreadingFrames(
			VerifyMoveFrameCalculator.IResult calculatorSession,
			LatheComponents stockId,
			Step step,
			int toolIdx,
			out Frame from,
			out Frame to)
		{
			FrameCaches caches = GetStockFrameCaches(stockId);

			// Threading frames share the Normal cache with GetNormalFrames.
			GetFrames(
				caches.Normal,
				calculatorSession,
				toolIdx,
				stockId,
				step,
				(move, stock) => nativeVerifyMoveFunctions.GetThreadingFrame(move, stock, this.newThreadingApi),
				out from,
				out to);
		}

		/// <summary>
		/// Creates a stock's caches the first time that stock is requested.
		/// </summary>
		private FrameCaches GetStockFrameCaches(LatheComponents stockId)
		{
			if (!stockFrameCaches.TryGetValue(stockId, out FrameCaches cache))
			{
				cache = new FrameCaches();
				stockFrameCaches[stockId] = cache;
			}

			return cache;
		}

		private void GetFrames(
			ObjectCache<Frame, float> cache,
			VerifyMoveFrameCalculator.IResult frameCalculatorSession,
			int cachedToolIdx,
			LatheComponents stockId,
			Step step,
			GetFrameDelegate calculateFrameFunc,
			out Frame from,
			out Frame to)
		{
			// Tests for a whole number by truncation: 3.0 gives true, while 2.5 gives false
			// because (int)2.5 is 2.
			bool clicked = (step.ToMoveId == (int)step.ToMoveId);

			// On a cache miss, the start frame is computed from FromMove with the same function
			// used for the end frame.
			if (!cache.TryGetValueForState(step.FromMoveId, out from))
			{
				from = calculateFrameFunc(step.FromMove, stockId);
			}

			if (clicked)
			{
				// Session Frames are indexed from zero while whole move ids start at one, so id 3
				// reads entry 2. cachedToolIdx is the position in that stock's frame list.
				to = frameCalculatorSession.Frames[(int)step.ToMoveId - 1][stockId][cachedToolIdx].frame;
			}
			else
			{
				to = calculateFrameFunc(step.ToMove, stockId);
			}
			// The end frame is stored even when it was read from the session, so the next step
			// starting at this id finds it in the cache.
			cache.SetValue(to, step.ToMoveId);
		}
	}
}
