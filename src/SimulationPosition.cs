using MeldeRix.Util;
using System;

namespace MeldeRix
{
	/// <summary>
	/// Specifies a timeslot for a chain of operations such as those
	/// that comprise a machine tool simulation.
	/// </summary>
	public class SimulationPosition : IComparable<SimulationPosition>, IEquatable<SimulationPosition>
	{
		/// <summary>
		/// Positions hold indices into this list, which may keep growing while IsComplete is false.
		/// </summary>
		readonly IOperationList<IOperation<IMove>, IMove> operationList;

		/// <summary>
		/// Index to the current operation in the operation list.
		/// </summary>
		public int OperationIndex { get; }

		/// <summary>
		/// Index of the current move in within the current operation.
		/// </summary>
		public int MoveIndex { get; }

		/// <summary>
		/// Index of the current index in the overall list.
		/// </summary>
		public int Index { get; }

		/// <summary>
		/// To support interpolated positions.
		/// </summary>
		public float InterpolatedIndex => Index + InterpolationFactor;

		/// <summary>
		/// To support interpolated positions.
		/// </summary>
		public float InterpolationFactor { get; }

		SimulationPosition(IOperationList<IOperation<IMove>, IMove> operationList, int index, int operationIndex, int moveIndex, float factor)
		{
			this.operationList = operationList;
			Index = index;
			OperationIndex = operationIndex;
			MoveIndex = moveIndex;
			InterpolationFactor = factor;
		}

		/// <summary>
		/// Shares the other position's operation list.
		/// </summary>
		SimulationPosition(SimulationPosition other, int index, int operationIndex, int moveIndex, float factor)
		{
			operationList = other.operationList;
			Index = index;
			OperationIndex = operationIndex;
			MoveIndex = moveIndex;
			InterpolationFactor = factor;
		}

		/// <summary>
		/// Sets only Index and the factor, which are all that comparison and equality read.
		/// </summary>
		protected SimulationPosition(int index, float factor)
		{
			Index = index;
			InterpolationFactor = factor;
		}

		/// <summary>
		/// Gets the simulation position corresponding to the move at the given index in the given operation list.
		/// </summary>
		/// <param name="operationList">The list of move operations.</param>
		/// <param name="index">The global index for a move in the list.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		public static SimulationPosition FromIndex(IOperationList<IOperation<IMove>, IMove> operationList, int index)
		{
			if (operationList == null) {
				throw new ArgumentNullException(nameof(operationList));
			}
			Tuple<int, int> indices = GetOperationMoveIndices(operationList, index);
			// Factor 1 places the position on the move, so InterpolatedIndex is index + 1.
			return new SimulationPosition(operationList, index, indices.Item1, indices.Item2, 1.0f);
		}

		/// <summary>
		/// For interpolated positions in-between indices.
		/// </summary>
		/// <param name="operationList"></param>
		/// <param name="interpolatedIndex"></param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		public static SimulationPosition FromInterpolatedIndex(IOperationList<IOperation<IMove>, IMove> operationList, float interpolatedIndex)
		{
			if (operationList == null) {
				throw new ArgumentNullException(nameof(operationList));
			}
			int index;
			float interpolationFactor;
			// A whole number n maps to index n - 1 with factor 1, and a fraction maps to its
			// truncated part plus that fraction. For example, 5.0 gives index 4 at factor 1, and
			// 4.25 gives index 4 at factor 0.25. Both round-trip through InterpolatedIndex.
			if (interpolatedIndex == (int) interpolatedIndex) {
				index = ((int) interpolatedIndex) - 1;
				interpolationFactor = 1;
			} else {
				interpolationFactor = interpolatedIndex - ((int) interpolatedIndex);
				index = (int) interpolatedIndex;
			}
			Tuple<int, int> indices = GetOperationMoveIndices(operationList, index);
			return new SimulationPosition(operationList, index, indices.Item1, indices.Item2, interpolationFactor);
		}

		/// <summary>
		/// Gets the simulation position corresponding to the move indexed in the given operation.
		/// </summary>
		/// <param name="operationList">The list of move operations.</param>
		/// <param name="opIndex">An index to an operation in the list of move operations.</param>
		/// <param name="moveIndex">An index to a move within that operation.</param>
		/// <remarks>
		/// Setting moveIndex = size of operation is undefined and will fail.
		/// </remarks>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		public static SimulationPosition FromOperationMoveIndices(IOperationList<IOperation<IMove>, IMove> operationList, int opIndex, int moveIndex)
		{
			if (operationList == null) {
				throw new ArgumentNullException(nameof(operationList));
			}
			int index = GetIndex(operationList, opIndex, moveIndex);
			return new SimulationPosition(operationList, index, opIndex, moveIndex, 1.0f);
		}
		/// <summary>
		/// Gets the simulation position corresponding to the move indexed in the given operation with given interpolation factor.
		/// </summary>
		/// <param name="operationList">The list of move operations.</param>
		/// <param name="opIndex">An index to an operation in the list of move operations.</param>
		/// <param name="moveIndex">An index to a move within that operation.</param>
		/// <param name="factor">The fraction, within [0.0, 1.0], of the way between this move and the next.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException"></exception>
		/// <remarks>
		/// Setting moveIndex = size of operation is undefined and will fail.
		/// </remarks>
		public static SimulationPosition FromOperationMoveIndicesInterpolated(IOperationList<IOperation<IMove>, IMove> operationList, int opIndex, int moveIndex, float factor)
		{
			if (operationList == null) {
				throw new ArgumentNullException(nameof(operationList));
			}
			int index = GetIndex(operationList, opIndex, moveIndex);
			return new SimulationPosition(operationList, index, opIndex, moveIndex, factor);
		}

		public Optional<SimulationPosition> Next()
		{
			// A timeout of 0 means the call never waits.
			return Next(0);
		}

		/// <summary>
		/// Gets the next position in the operation list if any.
		/// Will wait for up to millisecondsTimeout for new moves if required.
		/// </summary>
		/// <param name="millisecondsTimeout"></param>
		/// <returns></returns>
		public Optional<SimulationPosition> Next(int millisecondsTimeout)
		{
			float factor = 1.0f;
			int index = Index;
			int opIndex = OperationIndex;
			int moveIndex = MoveIndex;
			if (HasMoreMoves(millisecondsTimeout)) {
				index += 1;
				moveIndex += 1;
				// Steps past the end of the current operation and any empty operations that
				// follow, landing on move 0 of the next non-empty one. Running past Count yields
				// None.
				for (; opIndex < operationList.Count && moveIndex >= operationList[opIndex].Count; opIndex++, moveIndex = 0);
			} else {
				// Forces the None branch below when no further move exists.
				opIndex = int.MaxValue;
			}
			return ((opIndex < operationList.Count) ? Optional.Some(new SimulationPosition(this, index, opIndex, moveIndex, factor)) : Optional.None<SimulationPosition>());
		}

		/// <summary>
		/// Gets the previous position in the operation list if any.
		/// </summary>
		/// <returns></returns>
		public Optional<SimulationPosition> Previous()
		{
			float factor = 1.0f;
			int index = Index;
			int opIndex = OperationIndex;
			int moveIndex = MoveIndex;
			index -= 1;
			moveIndex -= 1;
			// Walks back over empty operations to the last move of the nearest earlier non-empty
			// one. At opIndex -1 the loop stops and the result is None.
			for (; opIndex >= 0 && moveIndex < 0; opIndex--, moveIndex = ((opIndex >= 0) ? operationList[opIndex].Count : 0) - 1);
			return ((opIndex >= 0) ? Optional.Some(new SimulationPosition(this, index, opIndex, moveIndex, factor)) : Optional.None<SimulationPosition>());
		}

		public Optional<SimulationPosition> NextOperation()
		{
			return NextOperation(0);
		}

		/// <summary>
		/// Advances the iterator to the index of the next operation.
		/// </summary>
		/// <returns></returns>
		public Optional<SimulationPosition> NextOperation(int millisecondsTimeout)
		{
			float factor = 1.0f;
			int opIndex = OperationIndex;
			if (HasMoreOperations(millisecondsTimeout)) {
				opIndex++;
				// Empty operations are skipped because they contain no move to stand on.
				for (; opIndex < operationList.Count && operationList[opIndex].Count == 0; opIndex++);
				if (opIndex < operationList.Count) {
					return Optional.Some(new SimulationPosition(this, GetIndex(operationList, opIndex, 0), opIndex, 0, factor));
				}
			}
			return Optional.None<SimulationPosition>();
		}

		/// <summary>
		/// If not currently on first move of an operation, set iterator to beginning of operation.
		/// Else set iterator to beginning of previous operation.
		/// </summary>
		/// <returns></returns>
		public Optional<SimulationPosition> PreviousOperation()
		{
			float factor = 1.0f;
			int moveIndex = 0;
			int opIndex = OperationIndex;
			// Mid-operation, the result is the start of this same operation. Only at move 0 does
			// it go back to the previous non-empty operation.
			if (MoveIndex == 0) {
				do {
					opIndex--;
				}
				while (opIndex >= 0 && operationList[opIndex].Count == 0);
			}
			return opIndex >= 0 ? Optional.Some(new SimulationPosition(this, GetIndex(operationList, opIndex, moveIndex), opIndex, moveIndex, factor)) : Optional.None<SimulationPosition>();
		}

		/// <summary>
		/// Sets the iterator to index <paramref name="index"/> in the sequence of moves.
		/// </summary>
		/// <param name="index">The index in the sequence of moves.</param>
		/// <returns></returns>
		public Optional<SimulationPosition> GoTo(int index, float interpolationFactor = 1.0f)
		{
			// Throws ArgumentOutOfRangeException for an index outside the current moves, so the
			// result is never None.
			Tuple<int, int> indices = GetOperationMoveIndices(this.operationList, index);
			int operationIndex = indices.Item1;
			int moveIndex = indices.Item2;
			return Optional.Some(new SimulationPosition(this, index, operationIndex, moveIndex, interpolationFactor));
		}

		/// <summary>
		/// <para>Sets interpolation factor for current position.</para>
		/// </summary>
		/// <param name="factor">The interpolation factor, must be in range ]0.0, 1.0].</param>
		/// <exception cref="ArgumentOutOfRangeException"></exception>
		/// <returns></returns>
		public SimulationPosition GoToInterpolationFactor(float factor)
		{
			// Zero is excluded, and 1.0 means the position sits on the move itself.
			if (factor <= 0.0f || factor > 1.0f) {
				throw new ArgumentOutOfRangeException(nameof(factor), string.Format("{0} not in range ]0.0, 1.0].", factor));
			}
			return new SimulationPosition(this, Index, OperationIndex, MoveIndex, factor);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as SimulationPosition);
		}

		public virtual bool Equals(SimulationPosition other)
		{
			return CompareTo(other) == 0;
		}

		public override int GetHashCode()
		{
			// Uses the same two fields as CompareTo, which keeps hashing consistent with Equals.
			return Index.GetHashCode() ^ InterpolationFactor.GetHashCode() ^ 0x75BCD15;
		}

		/// <summary>
		/// Only Index and InterpolationFactor take part, so positions over different lists, or with
		/// different operation and move indices, can compare equal.
		/// </summary>
		public virtual int CompareTo(SimulationPosition other)
		{
			if (other == null) {
				return 1;
			}
			if (Index == other.Index) {
				return Math.Sign(InterpolationFactor - other.InterpolationFactor);
			}
			return Index - other.Index;
		}

		public override string ToString()
		{
			if (InterpolationFactor != 1.0f) {
				return string.Format("{0}@{1:F2} ({2}:{3})", Index, InterpolationFactor, OperationIndex, MoveIndex);
			} else {
				return string.Format("{0} ({1}:{2})", Index, OperationIndex, MoveIndex);
			}
		}

		static int GetIndex(IOperationList<IOperation<IMove>, IMove> operationList, int operationIndex, int moveIndex)
		{
			if (operationIndex >= operationList.Count) {
				throw new ArgumentOutOfRangeException(nameof(operationIndex));
			}
			if (moveIndex >= operationList[operationIndex].Count) {
				throw new ArgumentOutOfRangeException(nameof(moveIndex));
			}
			// Sums the counts of all earlier operations. For counts 3, 0, 2, operation 2 move 1
			// gives 3 + 0 + 1 = 4.
			int index = 0;
			for (int op = 0; op < operationIndex; op++) {
				index += operationList[op].Count;
			}
			index += moveIndex;
			return index;
		}

		static Tuple<int, int> GetOperationMoveIndices(IOperationList<IOperation<IMove>, IMove> operationList, int index)
		{
			if (index < 0 || index >= operationList.NumMoves) {
				throw new ArgumentOutOfRangeException(nameof(index));
			}
			int lowestIndex = 0;
			for (int op = 0; op < operationList.Count; op++) {
				int nextIndex = lowestIndex + operationList[op].Count;
				// Empty operations never match because their nextIndex equals lowestIndex. For
				// counts 3, 0, 2, index 4 gives operation 2, move 1.
				if (nextIndex > index) {
					int num;
					num = (index - lowestIndex);
					return Tuple.Create(op, num);
				}
				lowestIndex = nextIndex;
			}
			// Reached only when NumMoves exceeds the sum of the operation counts.
			throw new ArgumentOutOfRangeException(nameof(index));
		}

		public bool WaitingForMoves()
		{
			// True while the list can still grow and this position is its last available move.
			return !operationList.IsComplete && Index == operationList.NumMoves - 1;
		}

		bool HasMoreMoves(int millisecondsTimeout)
		{
			// will block for up to millisecondsTimeout if waiting for moves
			if (millisecondsTimeout > 0) {
				DateTime now = DateTime.Now;
				double elapsedTime = 0;
				// Busy-polls with Thread.Yield until a move arrives, the list completes or the
				// timeout passes. The result below is re-read afterwards, so moves that arrive
				// during the wait count.
				while (WaitingForMoves() && elapsedTime <= millisecondsTimeout) {
					System.Threading.Thread.Yield();
					elapsedTime = (DateTime.Now - now).TotalMilliseconds;
				}
			}
			return Index < operationList.NumMoves - 1;
		}

		bool HasMoreOperations(int millisecondsTimeout)
		{
			// will block for up to millisecondsTimeout if waiting for moves
			if (millisecondsTimeout > 0) {
				DateTime now = DateTime.Now;
				double elapsedTime = 0;
				// Only arrival of a new operation or completion ends the wait early. New moves
				// added to the current last operation do not.
				while (!operationList.IsComplete && OperationIndex == operationList.Count - 1 && elapsedTime <= millisecondsTimeout) {
					System.Threading.Thread.Yield();
					elapsedTime = (DateTime.Now - now).TotalMilliseconds;
				}
			}
			return OperationIndex < operationList.Count - 1;
		}

		#region Operator overloads

		public static bool operator <(SimulationPosition a, SimulationPosition b)
		{
			// A null left operand throws. A null right operand compares as smaller.
			return a.CompareTo(b) < 0;
		}

		public static bool operator <=(SimulationPosition a, SimulationPosition b)
		{
			return a.CompareTo(b) <= 0;
		}

		public static bool operator >(SimulationPosition a, SimulationPosition b)
		{
			return a.CompareTo(b) > 0;
		}

		public static bool operator >=(SimulationPosition a, SimulationPosition b)
		{
			return a.CompareTo(b) >= 0;
		}

		#endregion
	}
}
