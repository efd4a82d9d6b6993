using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>
    /// List of operations.
    /// </summary>
    /// <typeparam name="OperationT"></typeparam>
    /// <typeparam name="MoveT"></typeparam>
    public class OperationList<OperationT, MoveT> : IOperationList<OperationT, MoveT> where OperationT : Operation<MoveT> where MoveT : Move
    {
        private bool disposed = false;
        private readonly List<OperationT> list = new(100);
        /// <summary>
        /// Keyed by ToolId; several tool ids share one index when they are the same tool.
        /// </summary>
        private readonly Dictionary<int, int> toolColorIndexMap = [];
        /// <summary>
        /// Keyed by matrix equality, so equal WCS matrices share one index.
        /// </summary>
        private readonly Dictionary<TransformationMatrixManaged, int> wcsColorIndexMap = [];
        /// <summary>
        /// When true, Dispose disposes every operation; when false, it only drops the references
        /// and the caller keeps them alive.
        /// </summary>
        private readonly bool ownsOperations = false;

        /// <summary>
        /// Volatile because it is read without the lock while move handlers update it through
        /// Interlocked.
        /// </summary>
        private volatile int numMoves;
        /// <summary>
        /// Volatile so Last can be read without taking the lock.
        /// </summary>
        private volatile OperationT last = null;

        /// <summary>
        /// List of operations. When disposed it is the owners decision if the operations should also be disposed or not.
        /// </summary>
        public OperationList(bool ownsOperations)
        {
            this.ownsOperations = ownsOperations;
        }

        /// <summary>
        /// Protects ResourceManager
        /// </summary>
        ~OperationList()
        {
            Dispose(false);
        }

        /// <summary>
        /// Protects ResourceManager
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (ownsOperations)
                    {
                        DisposeHelper.DisposeAll(list);
                    }
                    else
                    {
                        list.Clear();
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Protects ResourceManager
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// Number of operations in read-only list.
        public int Count
        {
            get
            {
                lock (this)
                {
                    return list.Count;
                }
            }
        }

        /// <summary>
        /// Accesses an operation by index.
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public OperationT this[int idx] { get { lock (this) return list[idx]; } }

        /// <summary>
        /// Number of moves in all operations.
        /// </summary>
        public int NumMoves { get { return numMoves; } }

        /// <summary>
        /// Last operation (if any).
        /// </summary>
        public OperationT Last { get { return last; } }

        /// <inheritdoc />
        public bool IsComplete { get; private set; }

        /// <inheritdoc />
        public event EventHandler SetToIncomplete;

        /// <summary>
        /// Mapping between tool and color index.
        /// The colors can be retrieved by giving the color index to the render system of the
        /// verify scene: MMRenderSystem -> GetMaterial( int colorIndex ).
        /// </summary>
        public IReadOnlyDictionary<int, int> ToolColorIndex { get { return toolColorIndexMap; } }

        /// <summary>
        /// Mapping between work coordinate setting and color index.
        /// The colors can be retrieved by giving the color index to the render system of the
        /// verify scene: MMRenderSystem -> GetMaterial( int colorIndex ).
        /// </summary>
        public IReadOnlyDictionary<TransformationMatrixManaged, int> WCSColorIndex { get { return wcsColorIndexMap; } }

        private void FillColorIndexMapForMachineOperation(MachineOperation machineOperation)
        {
            //create color map
            foreach (KeyValuePair<string, ToolJob> entry in machineOperation.Tools)
            {
                bool b = false;
                //check if tool exists in list (tools do not get disposed) -> get color index
                foreach (OperationT ops in list)
                {
                    // Every operation already in the list must be a MachineOperation here;
                    // otherwise the cast gives null.
                    foreach (KeyValuePair<string, ToolJob> tool in (ops as MachineOperation).Tools)
                    {
                        // A match needs both the same key and IsTheSameTool on the tool info.
                        if (entry.Key == tool.Key && entry.Value.Tool.ToolInfo.IsTheSameTool(tool.Value.Tool.ToolInfo))
                        {
                            // Reuse the matched tool's index; if that tool has none, the search
                            // stops and a new index is created below.
                            if (toolColorIndexMap.TryGetValue(tool.Value.Tool.ToolId, out int index))
                            {
                                b = true;
                                toolColorIndexMap[entry.Value.Tool.ToolId] = index;
                            }
                            else
                            {
                                break;
                            }
                            break;
                        }
                    }
                    if (b)
                    {
                        break;
                    }
                }

                //create new color index if tool was not found
                if (!b)
                {
                    // The next index is the highest in use plus one, e.g. values {0, 2} give 3; an
                    // empty map gives 0.
                    var maxListTool = toolColorIndexMap.Count > 0 ? (toolColorIndexMap.Values.Max()) + 1 : 0;
                    toolColorIndexMap[entry.Value.Tool.ToolId] = maxListTool;
                }
            }
        }

        private void FillColorIndexMapForVerify(OperationT operation)
        {
            //create color map
            foreach (var tool in operation.GetTools())
            {
                //initialize color index
                int colorIndex = toolColorIndexMap.Count > 0 ? (toolColorIndexMap.Values.Max()) + 1 : 0;
                //search for tool
                foreach (OperationT ops in list)
                {
                    // Operations without a tool cannot match and are skipped.
                    if (ops.Tool.HasValue)
                    {
                        ToolWithMetaData currentTool = ops.Tool.Value;
                        //if the same tool exists replace index
                        if (((ToolInfo)tool.ToolInfo).IsTheSameTool(currentTool.ToolInfo))
                        {
                            // The matched earlier tool must already have an entry in the map, or
                            // this throws KeyNotFoundException.
                            colorIndex = toolColorIndexMap[currentTool.ToolId];
                            break;
                        }
                    }
                }
                // The default index is recomputed per tool, so two new tools in one operation get
                // consecutive indices.
                toolColorIndexMap[tool.ToolId] = colorIndex;
            }
        }

        /// <inheritdoc />
        /// <exception cref="InvalidOperationException"></exception>
        public void AddOperation(OperationT operation)
        {
            if (IsComplete)
            {
                throw new InvalidOperationException("OperationList was marked as complete.");
            }

            lock (this)
            {
                // Count takes this lock again; the monitor is reentrant for the same thread.
                if (Count > 0)
                {
                    OperationT lastOp = Enumerable.Last(this);
                    // Operations are strictly sequential: moves may only stream into the newest
                    // one.
                    if (lastOp.IsComplete == false)
                    {
                        throw new InvalidOperationException("Must complete previous operation.");
                    }
                    // Only the newest operation stays subscribed, since a completed one can no
                    // longer add moves.
                    lastOp.MoveAdded -= new EventHandler(Operation_MoveAdded);
                }

                //create color maps
                if (operation is MachineOperation machineOperation)
                {
                    FillColorIndexMapForMachineOperation(machineOperation);
                }
                else
                {
                    FillColorIndexMapForVerify(operation);
                }

                if (operation.WCSMatrix.HasValue)
                {
                    //initialize color index
                    int colorIndex = wcsColorIndexMap.Count > 0 ? (wcsColorIndexMap.Values.Max()) + 1 : 0;

                    // A matrix seen before keeps its index; otherwise it gets the next free one.
                    if (wcsColorIndexMap.ContainsKey(operation.WCSMatrix.Value))
                    {
                        colorIndex = wcsColorIndexMap[operation.WCSMatrix.Value];
                    }
                    wcsColorIndexMap[operation.WCSMatrix.Value] = colorIndex;
                }

                // Calculate index offset for move viewing feature.
                if (Count > 0)
                {
                    var prevOps = list[Count - 1];
                    // Running offset for move indices, e.g. earlier operations with 5 and 3 moves
                    // make this one start at 8.
                    operation.NumMovesBefore = prevOps.NumMovesBefore + prevOps.Count;
                }

                // Add operation here.
                list.Add(operation);
                last = operation;

                // Moves already in the operation are counted here; later ones are counted by the
                // MoveAdded handler.
                Interlocked.Add(ref numMoves, operation.Count);
                operation.MoveAdded += new EventHandler(Operation_MoveAdded);
            }
        }

        /// <inheritdoc />
        public void Complete()
        {
            lock (this)
            {
                if (Count > 0)
                {
                    // From here on, moves added to the last operation no longer raise NumMoves.
                    Enumerable.Last(this).MoveAdded -= new EventHandler(Operation_MoveAdded);
                }
                IsComplete = true;
            }
        }

        /// <inheritdoc />
        public void Incopmlete()
        {
            lock (this)
            {
                if (IsComplete && Count > 0)
                {
                    Enumerable.Last(this).MoveAdded += new EventHandler(Operation_MoveAdded);
                }
                IsComplete = false;
            }
            // Raised outside the lock so handlers can call back into the list.
            SetToIncomplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets enumerator to iterate over current state of list in a thread-safe manner.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<OperationT> GetEnumerator()
        {
            return MutableListEnumerator.Create(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Runs on whichever thread adds the move, hence the atomic increment.
        /// </summary>
        private void Operation_MoveAdded(object o, EventArgs args)
        {
            Interlocked.Increment(ref numMoves);
        }
    }
}
