using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OpenTK;
using System.Threading;

namespace MeldeRix.Streaming
{
	/// <summary>
	/// Implements the <see cref="ISimulationStream"/> interface to send all streaming calls to all contained
	/// <see cref="ISimulationStream"/> instances.
	/// Add and remove streaming handlers using the <see cref="AddOperationHandler"/> and <see cref="RemoveOperationHandler"/> methods.
	/// </summary>
	public class SimulationStreamContainer : ISimulationStream, IDisposable
	{
		/// <summary>
		/// Registered handlers. A HashSet holds each instance at most once, so registering the same
		/// handler twice still delivers each call to it only once. HashSet enumeration order is not
		/// defined, so no handler may rely on being called before or after another.
		/// </summary>
		private readonly HashSet<ISimulationStream> container;
		/// <summary>
		/// Guards every read and write of container. Each relay holds it for its whole loop, so
		/// calls from different threads run one at a time, and an add or remove waits for the
		/// running loop to finish. Monitor locks are reentrant: a handler calling back into this
		/// container on the same thread does not block. But adding or removing a handler from
		/// inside a relayed call changes the set during enumeration, and the foreach then throws
		/// InvalidOperationException.
		/// </summary>
		private readonly object containerLock = new object();
		/// <summary>
		/// Set once by Dispose(bool); any later Dispose call then does nothing.
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// Creates a new instance of <see cref="SimulationStreamContainer"/>.
		/// </summary>
		public SimulationStreamContainer()
		{
			container = new HashSet<ISimulationStream>();
		}

		/// <summary>
		/// Executes the finalizer.
		/// </summary>
		~SimulationStreamContainer()
		{
			// Passes false so the finalizer never touches the handlers; they are other managed
			// objects that may already have been finalized.
			Dispose(false);
		}

		/// <summary>
		/// Releases the unmanaged resources used by this instance.
		/// </summary>
		public void Dispose()
		{
			// Handlers are disposed and released before finalization is suppressed, so the
			// finalizer cannot run the cleanup a second time.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases the unmanaged resources used by this instance.
		/// </summary>
		/// <param name="disposing">If true this method has been called by the Dispose() method of this instance.
		/// If false this method is automatically started by the GC.</param>
		protected virtual void Dispose(bool disposing)
		{
			// Repeated Dispose calls return here without touching the handlers again.
			if (!disposed)
			{
				// Only an explicit Dispose reaches the handlers. Handlers that implement
				// IDisposable are disposed by the container, so a caller must not keep using them
				// after disposing it. The others are simply dropped by Clear.
				if (disposing)
				{
					// locked, so no one tries to register something while disposing
					lock (containerLock)
					{
						// dispose all the disposable handlers
						container.OfType<IDisposable>().DisposeAll();

						// and clear the container
						container.Clear();
					}
				}
				// Set on both paths, so once the finalizer or Dispose has run, the body never runs
				// again. After Dispose the set is empty, and relayed calls reach no handler unless
				// one is added again.
				disposed = true;
			}
		}

		/// <summary>
		/// Is the container locked (i.e. another thread is currently using or registering something)
		/// </summary>
		public bool IsContainerLocked()
		{
			// TryEnter without a timeout returns at once instead of waiting. On a thread that
			// already holds the lock, such as inside a handler called by a relay, it succeeds
			// because the lock is reentrant, so this reports false there. The answer can be stale
			// as soon as it is returned.
			if (Monitor.TryEnter(containerLock))
			{
				// Releases the probe immediately so the check itself never keeps the lock.
				Monitor.Exit(containerLock);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Adds the specified <see cref="ISimulationStream"/> implementation to the list of objects
		/// that will receive all calls of this class.
		/// </summary>
		/// <param name="aHandler">The <see cref="ISimulationStream"/> streaming instance.</param>
		public virtual void AddOperationHandler(ISimulationStream aHandler)
		{
			lock (containerLock)
			{
				// Add returns false for an instance already present, and that result is ignored,
				// so a duplicate registration changes nothing. HashSet accepts null: a null
				// handler would be stored, and the next relayed call would throw
				// NullReferenceException on it.
				container.Add(aHandler);
			}
		}

		/// <summary>
		/// Removes the specified <see cref="ISimulationStream"/> implementation from the list of objects
		/// to receive all calls of this class.
		/// </summary>
		/// <param name="aHandler">The <see cref="ISimulationStream"/> streaming instance.</param>
		public virtual void RemoveOperationHandler(ISimulationStream aHandler)
		{
			lock (containerLock)
			{
				// Removing an instance that is not registered does nothing. The removed handler is
				// not disposed here; ownership stays with the caller.
				container.Remove(aHandler);
			}
		}

		/// <summary>
		/// Gets all the stream operation handlers.
		/// </summary>
		public IEnumerable<ISimulationStream> OperationHandlers
		{
			get
			{
				lock (containerLock)
				{
					// Copies under the lock so the caller can enumerate without holding it.
					// Handlers added or removed afterwards do not appear in the returned array.
					return container.ToArray();
				}
			}
		}

		/// <summary>
		/// Starts simulation with unit and startup information data.
		/// This should always be the first call in a sequence.
		/// </summary>
		/// <param name="units">Specifies milimeter or inch units.</param>
		/// <param name="startupInfo">The startup information.</param>
		public virtual void StartSession(
			Unit units,
			UbvsStartupInfo startupInfo)
		{
			// Pattern shared by every relay below: the lock is held while each handler is called
			// in turn with the same arguments. If a handler throws, handlers not yet reached in
			// this loop are skipped, the exception reaches the caller, and the lock statement
			// still releases the lock. With no handlers registered the call does nothing.
			lock (containerLock)
			{
				// The container keeps no session state, so call-order rules such as StartSession
				// coming first are neither checked nor enforced here. Handlers see calls in
				// exactly the order callers make them.
				foreach (var handler in container)
				{
					handler.StartSession(
						units,
						startupInfo);
				}
			}
		}

		/// <summary>
		/// Adds a lathe stock to the simulation (the stock blank of turning simulation).
		/// (Subcall of StartStreaming())
		/// </summary>
		/// <param name="compType">Components identification.</param>
		/// <param name="mesh">The stock's visual representation.</param>
		/// <param name="color">Color use to display the stock.</param>
		public virtual void AddStock(
			LatheComponents compType,
			Serializable<Meshf> mesh,
			Color color)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.AddStock(
						compType,
						mesh,
						color);
				}
			}
		}

		/// <summary>
		/// Adds a lathe clamp to the simulation.
		/// (Subcall of StartStreaming())
		/// </summary>
		/// <param name="compType">Components identification.</param>
		/// <param name="mesh">The clamp's visual representation.</param>
		/// <param name="color">Color use to display the clamp.</param>
		public virtual void AddFixture(
			LatheComponents compType,
			Serializable<Meshf> mesh,
			Color color)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.AddFixture(
						compType,
						mesh,
						color);
				}
			}
		}

		/// <summary>
		/// Adds a lathe workpiece to the simulation.
		/// (Subcall of StartStreaming())
		/// </summary>
		/// <param name="compType">Components identification.</param>
		/// <param name="mesh">The workpiece's visual representation.</param>
		/// <param name="color">Color use to display the workpiece.</param>
		public virtual void AddWorkpiece(
			LatheComponents compType,
			Serializable<Meshf> mesh,
			Color color)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.AddWorkpiece(
						compType,
						mesh,
						color);
				}
			}
		}

		/// <summary>
		/// Adds geometries to the simulation.
		/// </summary>
		/// <param name="list">The list of geometries to add.</param>
		public virtual void AddGeometries(List<WireframeGeometry> list)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// The same list instance goes to every handler, so a handler that changes it
					// changes what later handlers receive.
					handler.AddGeometries(list);
				}
			}
		}

		/// <summary>
		/// Specifies which virtual model tools are active for drilling a block.
		/// </summary>
		public virtual void SetBlockDrillToolsActive(List<Int32> list)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// As with AddGeometries, every handler receives the same list instance.
					handler.SetBlockDrillToolsActive(list);
				}
			}
		}

		/// <summary>
		/// Simulates a crash (i.e to test the crash handling mechanism with the post processor).
		/// </summary>
		/// <param name="code">For security, the code must match 0xABABABAB, otherwise the
		/// simulation will ignore this call.  This is so end users can't crash the post processor
		/// inadvertently using this API.</param>
		public virtual void SimulateCrash(Int32 code)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// The code is forwarded unchanged; the container does not compare it, so each
					// handler decides whether to act on it.
					handler.SimulateCrash(code);
				}
			}
		}

		/// <summary>
		/// Transmits Post Processor progress info
		/// </summary>
		/// <param name="progressInfo">Progress information struct</param>
		public virtual void SetProgressInfo(
			ProgressInfo progressInfo)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetProgressInfo(progressInfo);
				}
			}
		}

		/// <summary>
		/// Selects Simulation Engine.
		/// Sub-call of StartSession().
		/// </summary>
		/// <param name="useDexelblock">If true, the simulation uses Dexelblock.
		/// This option can NOT be used with ray-based routines.</param>
		/// <param name="pIndex">Queue index for HW accelerated simulation.
		/// Specifies the index of the queue to create.
		/// Selects a specific video device that will be used.
		/// Used only by Dexel models.
		/// Default -1 lets the simulation to queue and device selection.</param>
		public virtual void SelectEngine(
			bool useDexelblock,
			Optional<Int32> pIndex)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// pIndex is forwarded as given; no default is substituted here when it carries
					// no value.
					handler.SelectEngine(
						useDexelblock,
						pIndex);
				}
			}
		}

		/// <summary>
		/// Specifies options of the simulation activity. (Post Processor side)
		/// This method MUST be called prior to StartStreaming() method. This call is applicable
		/// only for 'Reserve the right to use data-driven upfront/adaptive precision' option of 'Fast Simulation' mode.
		/// </summary>
		/// <param name="allowvarAdjustPrecision">Allows adjusting the precision.</param>
		public virtual void SetUpfrontData(
			bool allowvarAdjustPrecision)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetUpfrontData(allowvarAdjustPrecision);
				}
			}
		}

		/// <summary>
		/// Specifies external settings. (Post Processor side)
		/// Sub-call of StartSession().
		/// </summary>
		/// <param name="externalSettings">External settings</param>
		public virtual void SetExternalSettings(
			ExternalSettings externalSettings)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetExternalSettings(externalSettings);
				}
			}
		}

		/// <summary>
		/// Sets the display attributes ("Toolpath Display Settings") for the four toolpath
		/// categories (rapid, feed, engage, rampdown), i.e. color, linewidth, linestyle
		/// Sub-call of StartSession().
		/// </summary>
		/// <param name="moveTypeAttrs">The selected attributes</param>
		public virtual void SetToolpathDisplayAttributes(
			SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetToolpathDisplayAttributes(moveTypeAttrs);
				}
			}
		}

		/// <summary>
		/// Sets the colors the control has to use for displaying stock and workpiece.
		/// Sub-call of StartSession().
		/// </summary>
		/// <param name="colors">The color definitions.</param>
		public virtual void DefineDisplayColors(
			DisplayColors colors)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.DefineDisplayColors(colors);
				}
			}
		}

		/// <summary>
		/// Adds verifying move data and information.
		/// Sub-call of FlushMoves().
		/// </summary>
		/// <param name="moveData">Verify move data.</param>
		/// <param name="moveInfo">Move information.</param>
		public virtual void AddMove(
			VerifyMoveData moveData,
			MoveInfo moveInfo)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.AddMove(moveData, moveInfo);
				}
			}
		}

		/// <summary>
		/// Adds verifying posted move, move information, and segments (MTP/5x)
		/// Sub-call of FlushPostedMoves()
		/// </summary>
		/// <param name="segments">Array of the machine coordinates</param>
		/// <param name="flags">Move flags</param>
		/// <param name="postedMoveInfo">Posted move information</param>
		/// <param name="attributes">IOF Move Attributes</param>
		public virtual void AddPostedMove(
			List<MachineMoveSegment> segments,
			MoveFlags flags,
			PostedMoveInfo postedMoveInfo,
			IOFMoveAttributes attributes,
			ExtMoveAttributes extMoveAttributes)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// Differs from the overload below only in the second parameter. Which handler
					// overload runs follows the compile-time type of that argument.
					handler.AddPostedMove(segments, flags, postedMoveInfo, attributes, extMoveAttributes);
				}
			}
		}

		/// <summary>
		/// Adds posted move, move information, and segments using the original move index (IOF only)
		/// Sub-call of FlushAllPostedMoves()
		/// </summary>
		/// <param name="segments">Array of the machine coordinates</param>
		/// <param name="origMoveIdx">Original frame stream index</param>
		/// <param name="postedMoveInfo">Posted move information</param>
		/// <param name="attributes">IOF Move Attributes</param>
		public virtual void AddPostedMove(
			List<MachineMoveSegment> segments,
			Int32 origMoveIdx,
			PostedMoveInfo postedMoveInfo,
			IOFMoveAttributes attributes,
			ExtMoveAttributes extMoveAttributes)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// origMoveIdx is forwarded without any range check.
					handler.AddPostedMove(segments, origMoveIdx, postedMoveInfo, attributes, extMoveAttributes);
				}
			}
		}

		/// <summary>
		/// Switches the machine simulation to a different tool (by tool change or by
		/// select tool).
		/// Sub-call of FlushMoves().
		/// </summary>
		/// <param name="toolChangeInfo">Tool change information.</param>
		public virtual void SetToolChange(
			ToolChangeInfo toolChangeInfo)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetToolChange(toolChangeInfo);
				}
			}
		}

		/// <summary>
		/// Provides the original CAM tool/adapter/holder geometry for collision checking.
		/// The geometry needs not to be kept up-to-date, but can be adjusted to represent the
		/// worst case appearance of the tool assembly. For example, a cutter can be shortened
		/// to represent a minimum engagement length.
		/// The visible shank of the modified geometry must be more or equal than the actual
		/// tool geometry in diameter and it must have at least the same length.
		/// The adapter/holder/shaft above the tool must have diameter 0, so the tool can approach
		/// the part as close as possible.
		/// </summary>
		/// <param name="toolInfo">Adapter offset and units given to automatically convert mesh to mm.</param>
		/// <param name="tool">Tool assembly geometry. The upper end of the meshed geometry must end
		/// at the tool zero.</param>
		public virtual void SetTool(
			ToolInfo toolInfo,
			Serializable<Tool> tool,
			Single toolCenterCompOffset)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetTool(toolInfo, tool, toolCenterCompOffset);
				}
			}
		}

		/// <summary>
		/// Provides the original CAM tool/adapter/holder geometry for visualization.
		/// Geometry remains as it's defined in the CAM system. Upper end of the meshed
		/// geometry must end at the tool zero, so all tool setup offsets are applied
		/// at the time of visualization.
		/// Sub-call of AddOperation().
		/// </summary>
		/// <param name="tool">Tool assembly geometry. The upper end of the meshed geometry must end
		/// at the tool zero.</param>
		public virtual void Set3dVisualTool(
			Serializable<Tool> tool)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.Set3dVisualTool(tool);
				}
			}
		}

		/// <summary>
		/// Provides the original CAM tool/adapter/holder geometry for visualization.
		/// Upper end of the meshed geometry must end at the tool zero, so all tool setup
		/// offsets are applied at the time of visualization.
		/// IOF mode only.
		/// </summary>
		/// <param name="tool">Tool assembly geometry. The upper end of the meshed geometry must end
		/// at the tool zero.</param>
		/// <param name="toolNode">Name of the tool in the postprocessor data.</param>
		public virtual void SetIOF3dVisualTool(
			Serializable<Tool> tool,
			String toolNode)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOF3dVisualTool(tool, toolNode);
				}
			}
		}

		/// <summary>
		/// Provides the original CAM tool/adapter/holder geometry for visualization.
		/// Upper end of the meshed geometry must end at the tool zero, so all tool setup
		/// offsets are applied at the time of visualization.
		/// IOF mode only.
		/// </summary>
		/// <param name="tool">Tool assembly geometry. The upper end of the meshed geometry must end
		/// at the tool zero.</param>
		/// <param name="toolNode">Name of the tool in the postprocessor data.</param>
		public virtual void SetIOF3dVisualGlobalTool(
			Serializable<Tool> tool,
			String toolNode)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOF3dVisualGlobalTool(tool, toolNode);
				}
			}
		}

		/// <summary>
		/// Tells the simulation where the wire tool holder is in the machine and what its shape
		/// is for collision checking.
		/// Sub-call of StartStreaming().
		/// </summary>
		/// <param name="holderAsTool">Tool that describes the holder shape and position in the machine.</param>
		public virtual void SetWireHolder(
			Serializable<Tool> holderAsTool,
			Serializable<Contour2df> holderProfile,
			bool useWireLowerHolder,
			double xyHeight,
			double uvHeight)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetWireHolder(
						holderAsTool,
						holderProfile,
						useWireLowerHolder,
						xyHeight,
						uvHeight);
				}
			}
		}

		/// <summary>
		/// Tells the simulation where the Block Drill tool holder is in the machine and what its shape
		/// is for visualization.
		/// Sub-call of StartStreaming().
		/// </summary>
		/// <param name="holder">ToolHolder that describes the holder shape and position in the machine.</param>
		public virtual void SetBlockDrillHolder(
			Serializable<ToolHolder> holder,
			Serializable<Contour2df> holderProfile,
			Double toolUpRetractDistance,
			Double blockDrillHolderZOffset,
			Color color)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetBlockDrillHolder(holder, holderProfile, toolUpRetractDistance, blockDrillHolderZOffset, color);
				}
			}
		}

		/// <summary>
		/// Sets an offset matrix to be used for simulating lathe or multiturret machines.
		/// </summary>
		/// <param name="matrix">Lathe offset matrix, null will reset the current lathe offset.</param>
		public virtual void SetLatheMatrix(
			Serializable<TransformationMatrixManagedD> matrix)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// A null matrix reaches every handler unchanged; any reset of the lathe offset
					// happens in the handlers, not here.
					handler.SetLatheMatrix(matrix);
				}
			}
		}

		/// <summary>
		/// Starts a new milling or turning operation using all previously set tools and tool data.
		/// </summary>
		/// <param name="operationInfo">The operation information.</param>
		/// <param name="moveListFormat">Format for the move list.  If not provided, reverts to default</param>
		/// <returns>TRUE if any handler created the operation, otherwise FALSE.</returns>
		public virtual bool AddOperation(
			OperationInfo operationInfo,
			Optional<IColumnId[]> moveListFormat)
		{
			lock (containerLock)
			{
				// Starts false, so with no handlers the operation counts as not created.
				bool ret = false;
				foreach (var handler in container)
				{
					// The if does not stop the loop: every handler is asked to create the
					// operation even after one has returned true. Example: handlers returning
					// false, true, false give true, and all three were called.
					if (handler.AddOperation(operationInfo, moveListFormat))
					{
						ret = true;
					}
				}
				return ret;
			}
		}

		/// <summary>
		/// Processes the given verify move data and information.
		/// </summary>
		/// <param name="moveDatas">List of verify move data.</param>
		/// <param name="moveInfos">List of move information.</param>
		public virtual void FlushMoves(
			List<VerifyMoveData> moveDatas,
			List<MoveInfo> moveInfos)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// The lengths of the two lists are not compared here; both go to every handler
					// as given.
					handler.FlushMoves(moveDatas, moveInfos);
				}
			}
		}

		/// <summary>
		/// For milling machines mainly.
		/// Modifies matrices of components of the machine.
		/// For movable stock use MovableStockPosition()
		/// To be called after selective components creation, svc
		/// done (AddOperation), but before end of toolpath/session.
		/// </summary>
		/// <param name="compType">Moveable machine components identification.</param>
		/// <param name="rotationMatrix">Rotation to apply to components.</param>
		public virtual void ModifyComponentPosition(
			LatheComponents compType,
			Serializable<TransformationMatrixManagedD> rotationMatrix)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.ModifyComponentPosition(compType, rotationMatrix);
				}
			}
		}

		/// <summary>
		/// Groups the movement of machine components to allow for proper sequencing of movement of
		/// different machine components. This is needed when operation was ended after first group;
		/// no more group movements are then possible.
		/// Wrap movement of 2 (or more) machine components in a 'group' to insure that 2 components
		/// move at the same time (like block drill tools)
		/// To be called after selective components creation, SVC
		/// done (AddOperation), but before end of toolpath/session (actually before start first
		/// toolpath).
		/// </summary>
		public virtual void EndMoveComponentGroup()
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.EndMoveComponentGroup();
				}
			}
		}

		/// <summary>
		/// Specifies lathe stock positioning time that must be synchronized with the toolpath.
		/// To be called start of toolpath.
		/// </summary>
		/// <param name="targetCompType">Targeted machine component: chuck1 or chuck2.</param>
		public virtual void StockTransferToChuck(
			LatheComponents targetCompType)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.StockTransferToChuck(targetCompType);
				}
			}
		}

		/// <summary>
		/// Specifies lathe chuck#1/#2 clamp positioning time that must be synchronized
		/// with the toolpath. To be called start of toolpath.
		/// </summary>
		/// <param name="compType">machine component: chuck1 or chuck2.</param>
		/// <param name="isClamping">Indicates whether the chucks are positioned for clamping or unclamping.</param>
		public virtual void SetClampState(
			LatheComponents compType,
			Boolean isClamping)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetClampState(compType, isClamping);
				}
			}
		}

		/// <summary>
		/// Keep-on/keep-off part stock feature for turning!
		/// Generic cut-off tool/rule of turning post processors may use this feature.
		/// To call during streaming (e.g VERIFY/ SIM_Verify modes).
		/// </summary>
		/// <param name="cutoffInfo">The information about cutoff tool, cutoffZ position in # and extra stock cut length.</param>
		public virtual void CheckForLatheCutoff(
			LatheCutOffKeepPartStock cutoffInfo)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.CheckForLatheCutoff(cutoffInfo);
				}
			}
		}

		/// <summary>
		/// For lathe only.
		/// Specify that lathe spindle is spinning or not (start and stop markers).
		/// To be called with synchronized to the toolpath.
		/// </summary>
		/// <param name="isSpinning">Indicates if the spindle is spinning or not.</param>
		public virtual void SetLatheSpinState(
			Boolean isSpinning)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetLatheSpinState(isSpinning);
				}
			}
		}

		/// <summary>
		/// Sets whether the center point tool is active.
		/// </summary>
		/// <param name="isActive">Indicates if the center point tool is active.</param>
		public virtual void SetCenterPointToolState(
			Boolean isActive)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetCenterPointToolState(isActive);
				}
			}
		}

		/// <summary>
		/// For operation preview using the 'current stock' as stock and fixtures only.
		/// </summary>
		/// <param name="fromMasterModel">Whether to use component from master model or not</param>
		/// <remarks>The set of components that makeup 'current' depend on what combination of playback has occured:
		/// MoveToOperation >> M >> selective fixtures
		/// StreamOperation >> M >> S >> S >> Display complete
		/// StreamOperation >> M >> Caching >> S >> S >> Display complete</remarks>
		public virtual void SetStockComplete(
			Boolean fromMasterModel)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetStockComplete(fromMasterModel);
				}
			}
		}

		/// <summary>
		/// Specifies the current WCS transformation. (Post Processor side)
		/// This is a generic WELRIVIK routine that is not meaningful for GenericMIII posts.
		/// In this case it is ignored.
		/// Call this routine to reposition all the components belonging to, and above the active
		/// setup counter part in the component tree to the new WCS.
		/// </summary>
		/// <param name="wcsMatrix">Position and orientation of the WCS offset.</param>
		public virtual void SetWCSMatrix(
			Serializable<TransformationMatrixManagedD> wcsMatrix)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetWCSMatrix(wcsMatrix);
				}
			}
		}

		/// <summary>
		/// Specifies the current operation matrix change. (WELRIVIK use)
		/// This is routine to reposition an Operation to a new WCS whithin a setup.
		/// Call this method to modify the matrix found in the postprocessor for this operation
		/// as reference to a new position. This is for the operation node only.
		/// In WELRIVIK, the transform view of component tree will be review to display the new
		/// matrix value.
		/// </summary>
		/// <param name="wcsMatrix">Position and orientation of the WCS offset.</param>
		/// <param name="transformViewName">Specifies the operation to reposition.</param>
		public virtual void SetOperationWCSMatrix(
			Serializable<TransformationMatrixManagedD> wcsMatrix,
			string transformViewName)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetOperationWCSMatrix(wcsMatrix, transformViewName);
				}
			}
		}

		/// <summary>
		/// For milling machines, or lathes with independent movable stock, sets the matrix
		/// of the stock at the machine zero position to the given value wrt machine zero.
		/// Should be called after selective components creation with SVC
		/// (AddOperation) but before toolpath playback/step.
		/// </summary>
		/// <param name="stockPosition">New position of the stock wrt the machine zero</param>
		public virtual void PositionStock(
			Serializable<TransformationMatrixManagedD> stockPosition)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.PositionStock(stockPosition);
				}
			}
		}

		/// <summary>
		/// Specifies the current machine simulation parameters and data.
		/// This is a generic MIII routine that is not meaningful for GenericMIII posts.
		/// In this case it is ignored.
		/// Call this method to supply an operation's Id prior to a Generic MIII MoveToOperation call.
		/// </summary>
		/// <param name="operationId">The operation identifier.</param>
		/// <param name="machType">Milling or turning machine type</param>
		/// <param name="moveCommentHeaders">List of headers to include information about the current move</param>
		/// <param name="toolJobInfos">List of job spindle/feed/tool life overrides for current operation</param>
		/// <param name="meshReplacements">A dictionary of replacement names and replacement based on dictionary key set in info.data.machine</param>
		/// <param name="moveListFormat">Format for the move list.  If not provided, reverts to default</param>
		public virtual void SetMachineSimulationOperation(
			OperationId operationId,
			MachType machType,
			List<String> moveCommentHeaders,
			List<ToolJobInfo> toolJobInfos,
			SerializableDictionary<String, Serializable<Meshf>> meshReplacements,
			Optional<IColumnId[]> moveListFormat)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetMachineSimulationOperation(operationId, machType, moveCommentHeaders, toolJobInfos, meshReplacements, moveListFormat);
				}
			}
		}

		/// <summary>
		/// If simulation is passive it returns if the verification process is finished or not.
		/// If the simulation is active it always returns FALSE.
		/// </summary>
		/// <returns>End flag.</returns>
		public virtual Boolean EndOfToolpath()
		{
			lock (containerLock)
			{
				// Starts true, so an empty container reports the toolpath as finished, even though
				// an active handler would return false. &= does not short-circuit, so every
				// handler is queried even after one returned false. Example: true, false, true
				// gives false.
				bool ret = true;
				foreach (var handler in container)
				{
					Boolean ok = handler.EndOfToolpath();
					// ANDing all flags instead of just setting them, only return true if all simulations agree
					ret &= ok;
				}
				return ret;
			}
		}

		/// <summary>
		/// Ends the verification session, releases memory.
		/// </summary>
		public virtual void EndSession(String apilogFile)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// Handlers stay registered after EndSession; only RemoveOperationHandler or
					// Dispose takes them out.
					handler.EndSession(apilogFile);
				}
			}
		}

		/// <summary>
		/// Ignores cutting and collision check for the next n moves.
		/// </summary>
		/// <param name="nMoves">How many moves to ignore collision checking.</param>
		public virtual void IgnoreCuttingAndCollisionCheck(
			Int32 nMoves)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.IgnoreCuttingAndCollisionCheck(nMoves);
				}
			}
		}

		/// <summary>
		/// Sets the maximum move length.
		/// </summary>
		/// <param name="value">Max move length to set.</param>
		public virtual void SetMaxMoveLength(
			Single value)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetMaxMoveLength(value);
				}
			}
		}

		/// <summary>
		/// Sets maximum allowed deviation angle between consecutive moves.
		/// </summary>
		/// <param name="value">Max move angle to set.</param>
		public virtual void SetMaxMoveAngle(
			Single value)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetMaxMoveAngle(value);
				}
			}
		}

		/// <summary>
		/// Stops the machining in order to perform tool inspection.
		/// </summary>
		public virtual void StopForToolInspection()
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// This waits for the shared lock, so a stop requested from another thread
					// takes effect only after any relay loop already running, such as a long
					// FlushMoves, has returned.
					handler.StopForToolInspection();
				}
			}
		}

		/// <summary>
		/// Invalidates the operations cache, following SelectInitialSetup helper method leaves the
		/// SVC component container in invalid state.
		/// Call this method if you want to continue playing toolpath
		/// after a call to SelectInitialSetup helper method.
		/// </summary>
		public virtual void InvalidateCache()
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.InvalidateCache();
				}
			}
		}

		/// <summary>
		/// Sets the tolerances for converting ICAD surface data to solids and for solid to STL mesh conversion.
		/// This method can have special behavior in cooperation with derived classes of MeldeRix.Streaming.SimpleStreaming. (For example: SimpleStreamingDoCVer).
		/// </summary>
		/// <param name="poligonizationTolerance">Tolerance for polygonizing the icad surfaces to solids.</param>
		/// <param name="meshTolerance">Tolerance for converting solids to meshes.</param>
		/// <param name="thirdTabMsg">sets the html content for the third tab page. (such as: logging, results)
		/// Third-tab logic are finished. For legacy reason, this param remains.</param>
		/// <param name="isAllowedToLaunch">Is allowed to launch the gui form</param>
		/// <param name="externalPost">If this verification is from post</param>
		public virtual void SetTolerances(
			Single poligonizationTolerance,
			Single meshTolerance,
			String thirdTabMsg,
			bool isAllowedToLaunch,
			bool externalPost)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetTolerances(poligonizationTolerance, meshTolerance, thirdTabMsg, isAllowedToLaunch, externalPost);
				}
			}
		}

		/// <summary>
		/// Sets simulation usage mode and allow tabbed page visibility or not.
		/// </summary>
		/// <param name="startupModel">The startup mode.</param>
		/// <param name="allowTabsFlags">The tabbed page visibility flag.</param>
		/// <remarks>
		/// <para> If the given StartUpMode is invalid for tab controlling, the
		/// controlling operation will be skipped and return FALSE.</para>
		/// <para> If the va_AllowFlags is SIM_AllowNoTabs and m_StartUpMode isn`t  
		/// SIM_Passive the performed verification will work incorrectly.</para>
		/// <para> If the va_AllowFlags is SIM_AllowNoTabs and m_StartUpMode is  
		/// SIM_Passive - the verification will be performed correctly.</para>
		/// </remarks>
		public virtual void SetUsageMode(
			SimulationType startupModel,
			SimulationTypes allowTabsFlags)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetUsageMode(startupModel, allowTabsFlags);
				}
			}
		}

		/// <summary>
		/// Only for SimpleStreaming:
		/// Sets the view parameters (for these parameters see gluLookAt, glFrustum and clear
		///  color buffer). Should be called before the StartStreaming() call.
		/// The callee has to specify a 3D 'eye' vector (in this case cx, cy and cz),
		/// the 3D 'cnt' vector and the 'up' vector)
		/// The callee should also specify the width of the viewing volume.
		/// A background color is defined in this call too.
		/// </summary>
		/// <param name="eye">The 3D 'eye' vector.</param>
		/// <param name="cnt">The 3D 'cnt' vector.</param>
		/// <param name="up">The 3D 'up' vector.</param>
		/// <param name="virtualScreenWidth">The width of the viewing volume.</param>
		/// <param name="background">The background color gradient of the simulation screen.</param>
		public virtual void SetView(
			Vectorf eye,
			Vectorf cnt,
			Vectorf up,
			Single virtualScreenWidth,
			ColorGradient background)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// The width is passed on here. The four-argument overload below forwards to
					// the handlers' four-argument SetView and supplies no width.
					handler.SetView(eye, cnt, up, virtualScreenWidth, background);
				}
			}
		}

		/// <summary>
		/// Only for SimpleStreaming:
		/// Sets the view parameters (the gluLookAt params  and the clear color buffer params)
		/// Should be called before the StartStreaming method call.
		/// The callee has to specify a 3D 'eye' vector (in this case cx, cy and cz),
		/// the 3D 'cnt' vector and the 'up' vector)
		/// A background color is defined in this call too.
		/// </summary>
		/// <param name="eye">The 3D 'eye' vector.</param>
		/// <param name="cnt">The 3D 'cnt' vector.</param>
		/// <param name="up">The 3D 'up' vector.</param>
		/// <param name="background">The background color gradient of the simulation screen.</param>
		public virtual void SetView(
			Vectorf eye,
			Vectorf cnt,
			Vectorf up,
			ColorGradient background)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// Forwards to the handlers' own four-argument overload; no virtualScreenWidth
					// is supplied here.
					handler.SetView(eye, cnt, up, background);
				}
			}
		}

		/// <summary>
		/// Skips the current operation.
		/// </summary>
		public virtual void SkipCurrentOperation()
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// Like StopForToolInspection, a skip requested from another thread waits until
					// any relay loop in progress has returned.
					handler.SkipCurrentOperation();
				}
			}
		}

		/// <summary>
		/// Skips all operations.
		/// </summary>
		public virtual void SkipAllOperations()
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SkipAllOperations();
				}
			}
		}

		/// <summary>
		/// Enables or disables Debug Play Mode.
		/// </summary>
		/// <param name="enable">True for enabling debug play mode.</param>
		public virtual void EnableDebugPlayMode(Boolean enable)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.EnableDebugPlayMode(enable);
				}
			}
		}

		/// <summary>
		/// Called by the post processor after all data has been posted.  This is primarily used
		/// with MTP/5x post behavior to insure that all buffered move data is transferred.
		/// </summary>
		public virtual void EndOfPostedData()
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.EndOfPostedData();
				}
			}
		}

		/// <summary>
		/// Called by the post processor after all OF data has been posted.  This is used
		/// with Iof3 (File Post-Processing -> OF (A3CP)/IOF).
		/// </summary>
		public virtual void EndOfWelrivikData()
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.EndOfWelrivikData();
				}
			}
		}

		/// <summary>
		/// Configures the EPE with the given build information.
		/// </summary>
		/// <param name="buildInfo">The EPE build information.</param>
		public virtual void ConfigureEPE(
			EpeInfo buildInfo)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.ConfigureEPE(buildInfo);
				}
			}
		}

		/// <summary>
		/// Sends debug log information to the UVS debug log window.
		/// </summary>
		/// <param name="msg">The message to log.</param>
		public virtual void DebugLog(
			String msg)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// A handler that, inside a relayed call, waits for another thread which itself
					// logs through this container will deadlock, because that thread cannot take
					// the lock.
					handler.DebugLog(msg);
				}
			}
		}

		/// <summary>
		/// Sets the IOF machine definition.  Should be done before operation
		/// component matrices are configured.
		/// </summary>
		/// <param name="machineTree">The machine definition.</param>
		public virtual void SetIOFMachineDefinition(
			MachineTree machineTree)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// The required order, before operation component matrices are configured, is
					// not enforced here.
					handler.SetIOFMachineDefinition(machineTree);
				}
			}
		}

		/// <summary>
		/// Sets the stocks for frame streaming.
		/// </summary>
		/// <param name="stocks">The stock meshes by name.</param>
		public virtual void SetIOFStocks(
			SerializableDictionary<String, Serializable<Meshf>> stocks)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFStocks(stocks);
				}
			}
		}

		/// <summary>
		/// Sets the toolpath export transforms for all Operations
		/// </summary>
		/// <param name="transforms">The transforms by arm or turret and stock.</param>
		public virtual void SetIOFToolpathExportTransforms(
			SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFToolpathExportTransforms(transforms);
				}
			}
		}

		/// <summary>
		/// Sets the workpieces for frame streaming.
		/// </summary>
		/// <param name="workpieces">The workpiece meshes by name.</param>
		public virtual void SetIOFWorkpieces(
			SerializableDictionary<String, Serializable<Meshf>> workpieces)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFWorkpieces(workpieces);
				}
			}
		}

		/// <summary>
		/// Sets the mounts for frame streaming.
		/// </summary>
		/// <param name="mounts">The mounts by name.</param>
		public virtual void SetIOFMounts(
			SerializableDictionary<String, String> mounts)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFMounts(mounts);
				}
			}
		}

		/// <summary>
		/// Sets all supplemental transforms for frame streaming (currently limited to curve usage in IOF)
		/// </summary>
		/// <param name="transforms">The transforms by name.</param>
		public virtual void SetIOFTransforms(
			SerializableDictionary<String, Serializable<TransformationMatrixManaged>> transforms)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFTransforms(transforms);
				}
			}
		}

		/// <summary>
		/// Sets spindle modes for all defined spindles
		/// </summary>
		/// <param name="spindleModes">The spindle modes by spindle name.</param>
		public virtual void SetIOFSpindleModes(
			SerializableDictionary<String, SpindleMode> spindleModes)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFSpindleModes(spindleModes);
				}
			}
		}

		/// <summary>
		/// Sets optional meshes for machine components (supplementary 3D visual)
		/// </summary>
		/// <param name="meshReplacements">The replacement meshes by name.</param>
		public virtual void SetIOFMeshReplacements(
			SerializableDictionary<String, Serializable<Meshf>> meshReplacements)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFMeshReplacements(meshReplacements);
				}
			}
		}

		/// <summary>
		/// Sets an operation for frame stream playback.
		/// </summary>
		/// <param name="opInfo">The operation information.</param>
		/// <param name="moveListFormat">Format for the move list.  If not provided, reverts to default</param>
		public virtual void AddIOFOperation(
			OperationInfo opInfo,
			Optional<IColumnId[]> moveListFormat)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// Unlike AddOperation, no result is collected, so the container cannot report
					// whether any handler accepted the operation.
					handler.AddIOFOperation(opInfo, moveListFormat);
				}
			}
		}

		/// <summary>
		/// Adds a tool for an operation.
		/// </summary>
		/// <param name="toolInfo">The tool information.</param>
		/// <param name="tool">The tool geometry.</param>
		/// <param name="toolNode">Name of the tool in the postprocessor data.</param>
		/// <param name="targetStockId">Identifier of the target stock.</param>
		public virtual void SetIOFTool(
			ToolInfo toolInfo,
			Serializable<Tool> tool,
			String toolNode,
			String targetStockId)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFTool(toolInfo, tool, toolNode, targetStockId);
				}
			}
		}

		/// <summary>
		/// Sets supplemental global transforms.
		/// </summary>
		/// <param name="transforms">The transforms by name.</param>
		public virtual void SetIOFGlobalTransforms(
			SerializableDictionary<String, Serializable<TransformationMatrixManaged>> transforms)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFGlobalTransforms(transforms);
				}
			}
		}

		/// <summary>
		/// Sets a global tool
		/// </summary>
		/// <param name="toolInfo">The tool information.</param>
		/// <param name="tool">The tool geometry.</param>
		/// <param name="toolNode">Name of the tool in the postprocessor data.</param>
		/// <param name="targetStockId">Identifier of the target stock.</param>
		public virtual void SetIOFGlobalTool(
			ToolInfo toolInfo,
			Serializable<Tool> tool,
			String toolNode,
			String targetStockId)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFGlobalTool(toolInfo, tool, toolNode, targetStockId);
				}
			}
		}

		/// <summary>
		/// Prevents adding global tools after first frame is processed.
		/// </summary>
		public virtual void FinishAddingGlobalTools()
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// The container itself still forwards later SetIOFGlobalTool calls; any
					// refusal happens in the handlers.
					handler.FinishAddingGlobalTools();
				}
			}
		}

		/// <summary>
		/// Adds a move to the current operation.
		/// </summary>
		/// <param name="moveInfo">Move information.</param>
		/// <param name="attributes">IOF Move Attributes</param>
		/// <param name="segments">Array of the machine coordinates</param>
		public virtual void AddIOFMove(
			MoveInfo moveInfo,
			IOFMoveAttributes attributes,
			List<MachineMoveSegment> segments)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.AddIOFMove(moveInfo, attributes, segments);
				}
			}
		}

		/// <summary>
		/// Sets an additional matrix for WCS positioning.
		/// </summary>
		/// <param name="iofWcsOffsetMatrix">The WCS offset matrix.</param>
		public virtual void SetIOFWCSOffset(
			Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetIOFWCSOffset(iofWcsOffsetMatrix);
				}
			}
		}

		/// <summary>
		/// Sets the default axis names for manual machine control.
		/// </summary>
		/// <param name="axisNames">The axis names.</param>
		public virtual void SetManualControlAxes(List<String> axisNames)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetManualControlAxes(axisNames);
				}
			}
		}

		/// <summary>
		/// Sets the jaw axis names pair for turn/mill lathe machines.
		/// </summary>
		/// <param name="jawAxisTranslationNames">The jaw axis names.</param>
		public virtual void SetJawAxisTranslationNames(List<String> jawAxisTranslationNames)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetJawAxisTranslationNames(jawAxisTranslationNames);
				}
			}
		}

		/// <summary>
		/// specifies where to write the xml file(s) that define all collision checks that were made.
		/// A check is there is an axis name conflict (more than one node with a given axis name with modules that
		/// also collision check with the node with the same axis name).
		/// </summary>
		/// <param name="path">the destination path</param>
		public virtual void SetMachineCollisionPairsDestPath(string path)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetMachineCollisionPairsDestPath(path);
				}
			}
		}

		/// <summary>
		/// Sets spindle axis group values for collision checking and visualization
		/// </summary>
		/// <param name="spindleAxisGroups">The spindle axis groups.</param>
		public virtual void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetSpindleAxisGroups(spindleAxisGroups);
				}
			}
		}

		/// <summary>
		/// Sets arm or turret axis group values for multiple arm or turret machine simulation
		/// </summary>
		/// <param name="armOrTurretAxisGroups">The arm or turret axis groups.</param>
		public virtual void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroups)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetArmOrTurretAxisGroups(armOrTurretAxisGroups);
				}
			}
		}

		/// <summary>
		/// Sets the stream infos to be used for parallelization of single move
		/// postprocessing (e.g. software trimming) without the use of dynamics
		/// </summary>
		/// <param name="streamInfos">The stream infos by index.</param>
		public virtual void SetStreamInfos(SerializableDictionary<Int32, StreamInfo> streamInfos)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetStreamInfos(streamInfos);
				}
			}
		}

		/// <summary>
		/// Sets cloning information
		/// </summary>
		/// <param name="clonings">The cloning information.</param>
		public virtual void SetClonings(SerializableDictionary<String, String> clonings)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetClonings(clonings);
				}
			}
		}

		/// <summary>
		/// Enable full machine simulation after UD
		/// </summary>
		public virtual void EnableMachineSimulationStart()
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.EnableMachineSimulationStart();
				}
			}
		}

		/// <summary>
		/// Enable simulation of additive toolpaths (default is false)
		/// </summary>
		/// <param name="value">Simulation of additive toolpaths</param>
		public virtual void SetAdditiveSimulation(bool value)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					handler.SetAdditiveSimulation(value);
				}
			}
		}

		/// <summary>
		/// Enable legacy arcs (default is false)
		/// </summary>
		/// <param name="value">Use of legacy arcs</param>
        public virtual void SetLegacyArcs(bool value)
        {
            lock (containerLock)
            {
                foreach (var handler in container)
                {
                    handler.SetLegacyArcs(value);
                }
            }
        }

		/// <summary>
		/// Posts all posted moves at once rather than one at a time.
		/// </summary>
		/// <param name="segments">All move segments in order (at least 2 segments for every move because a move from point a to point b contains at least two points)</param>
		/// <param name="originalMoveIndex">For every segment, the original index of the move in corresponding operation. For the same move there will be at least 2 segments with the same original index, and that's a move from point a to point b.</param>
		/// <param name="postedMoveInfos">Posted move information</param>
		/// <param name="attributes">IOF attributes</param>
		/// <param name="extMoveAttributes">Extended move attributes</param>
		public virtual void FlushAllPostedMoves(
			List<List<MachineMoveSegment>> segments,
			List<Int32> originalMoveIndex,
			List<PostedMoveInfo> postedMoveInfos,
			List<IOFMoveAttributes> attributes,
			List<ExtMoveAttributes> extMoveAttributes)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// The parallel lists go to every handler without a check that their lengths
					// match or that segments sharing an original move index are grouped as
					// described above.
					handler.FlushAllPostedMoves(segments, originalMoveIndex, postedMoveInfos, attributes, extMoveAttributes);
				}
			}
		}

		/// <summary>
		/// Posts all posted moves at once rather than one at a time in external post.
		/// </summary>
		/// <param name="segments">All move segments in order</param>
		/// <param name="moveFlags">Flags of all move segments in order</param>
		/// <param name="postedMoveInfos">Move information</param>
		/// <param name="attributes">Attributes</param>
		/// <param name="extMoveAttributes">Ext move attributes</param>
		public virtual void FlushAllExtPostedMoves(
			List<List<MachineMoveSegment>> segments,
			List<MoveFlags> moveFlags,
			List<PostedMoveInfo> postedMoveInfos,
			List<IOFMoveAttributes> attributes,
			List<ExtMoveAttributes> extMoveAttributes)
		{
			lock (containerLock)
			{
				foreach (var handler in container)
				{
					// Same as FlushAllPostedMoves, but each entry carries MoveFlags instead of an
					// original move index. No length checks are made here either.
					handler.FlushAllExtPostedMoves(segments, moveFlags, postedMoveInfos, attributes, extMoveAttributes);
				}
			}
		}
	}
}
