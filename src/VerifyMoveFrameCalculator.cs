/*
 * Walks the moves of the operation list and records, for each move, the frames each stock needs
 * for the current tool, so they can later be read by index. OperationBeginAsync keeps the
 * operation's tool for the moves that follow. ProcessMoveAsync picks frame kinds from the move
 * flags and the tool type, calls the native functions for each stock in the settings, and appends
 * one dictionary to Frames per move. Start places the stocks into the settings for the walk.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;

namespace MeldeRix
{
	public partial class VerifyMoveFrameCalculator : TypedAsyncOperationWalker<VerifyOperation, VerifyMove, VerifyMoveFrameCalculator.CalculatorSettings, VerifyMoveFrameCalculator.Walk, VerifyMoveFrameCalculator.IResult>
	{
		public VerifyMoveFrameCalculator(CalculatorSettings settings) : base(settings)
		{
		}

		protected override Walk CreateTypedWalk(CalculatorSettings settings) => new Walk(settings);

		public void Start(IEnumerable<LatheComponents> stocks)
		{
			// The lambda assigns the given stocks to the settings used by the walk.
			Start(x => x.Stocks = stocks);
		}

		public void UpdateNewThreadingApiFlag(bool flag)
		{
			// Only the settings change here; entries already in Frames keep the results computed
			// under the old flag.
			Settings.NewThreadingApi = flag;
		}

		public class CalculatorSettings : OperationWalkerSettings<VerifyOperation, VerifyMove>
		{
			public CalculatorSettings(IOperationList<VerifyOperation, VerifyMove> operationList, IExceptionHandler exceptionHandler, INativeVerifyMoveFunctions nativeVerifyMoveFunctions, bool newThreadingApi)
				: base(operationList, exceptionHandler)
			{
				NativeVerifyMoveFunctions = nativeVerifyMoveFunctions;
				NewThreadingApi = newThreadingApi;
			}

			public INativeVerifyMoveFunctions NativeVerifyMoveFunctions { get; }

			public IEnumerable<LatheComponents> Stocks { get; set; }
			public bool NewThreadingApi { get; set; }
		}

		public class Walk : OperationWalk<VerifyOperation, VerifyMove>, IResult
		{
			/// <summary>
			/// Holds one entry per processed move, mapping each stock to its frame list. In that
			/// list the tag is the drill index for block drills, 1 and 2 for the upper and lower
			/// wire holders, and 0 otherwise.
			/// </summary>
			public ThreadSafeSlimList<Dictionary<LatheComponents, List<(int blockDrillIdx, Frame frame)>>> Frames { get; } =
				new ThreadSafeSlimList<Dictionary<LatheComponents, List<(int blockDrillIdx, Frame frame)>>>();

			private Optional<ToolWithMetaData> tool;

			public Walk(CalculatorSettings settings) : base(settings)
			{
			}

			public override Task OperationBeginAsync(VerifyOperation operation, int opIdx, CancellationToken token)
			{
				tool = operation.Tool;
				return base.OperationBeginAsync(operation, opIdx, token);
			}
			
			public override Task ProcessMoveAsync(VerifyOperation operation, int opIdx, VerifyMove move, int moveIdx, CancellationToken token)
			{
				var framesPerStock = new Dictionary<LatheComponents, List<(int blockDrillIdx, Frame frame)>>();
				var nativeVerifyMoveFunctions = ((CalculatorSettings)Settings).NativeVerifyMoveFunctions;

				// When there is no tool or the move should not cut, an empty dictionary is still
				// added, so the entry count keeps pace with the moves.
				if (tool.HasValue && VerificationSimulation.ShouldCut(move))
				{
					bool IsRapid = move.Flags.HasFlag(MoveFlags.Rapid);
					bool IsWire = tool.Value.Type == UBVSToolType.Wire;

					foreach (LatheComponents stockId in ((CalculatorSettings)Settings).Stocks)
					{
						var frames = new List<(int blockDrillIdx, Frame frame)>();

						// Arc moves take precedence over threading moves, and both take precedence
						// over the tool-type branches.
						if (move.Flags.HasFlag(MoveFlags.Arc))
						{
							frames.Add((0, nativeVerifyMoveFunctions.GetFrame(move, stockId)));
						}
						else if (move.Flags.HasFlag(MoveFlags.Threading))
						{
							frames.Add((0, nativeVerifyMoveFunctions.GetThreadingFrame(
								move,
								stockId,
								((CalculatorSettings)Settings).NewThreadingApi)));
						}
						else if (tool.Value.Type == UBVSToolType.BlockDrill)
						{
							int blockDrillIdx = 0;
							foreach (var kvp in tool.Value.BlockDrillTools)
							{
								int toolNr = kvp.Key;
								// Example: with drills 5 and 7 and only 5 in ActiveBlockDrills,
								// the offsets are 0 and DisabledDrillZOffset, tagged 0 and 1.
								float offsetZ = move.ActiveBlockDrills.Contains(toolNr) ? 0.0f : tool.Value.DisabledDrillZOffset;
								frames.Add((blockDrillIdx++, nativeVerifyMoveFunctions.GetBlockDrillFrame(
									move,
									stockId,
									kvp.Value.Offset,
									offsetZ)));
							}

							// The holder frame follows the drills with the next tag, which is 2 in
							// that example.
							frames.Add((blockDrillIdx, nativeVerifyMoveFunctions.GetFrame(move, stockId)));
						}
						else if (!(IsWire && IsRapid))
						{
							// A rapid wire move adds no tool frame here, only the holder frames
							// below.
							frames.Add((0, nativeVerifyMoveFunctions.GetFrame(move, stockId)));
						}

						if (IsWire)
						{
							frames.Add((1, nativeVerifyMoveFunctions.GetWireHolderFrame(move, stockId, isUpper: true)));

							// The lower holder frame is added only when the tool uses the lower
							// holder.
							if (tool.Value.UseWireLowerHolder)
							{
								frames.Add((2, nativeVerifyMoveFunctions.GetWireHolderFrame(move, stockId, isUpper: false)));
							}
						}

						framesPerStock[stockId] = frames;
					}
				}

				Frames.Add(framesPerStock);

				return Task.CompletedTask;
			}
		}

		public interface IResult
		{
			ThreadSafeSlimList<Dictionary<LatheComponents, List<(int blockDrillIdx, Frame frame)>>> Frames { get; }
		}
	}
}
