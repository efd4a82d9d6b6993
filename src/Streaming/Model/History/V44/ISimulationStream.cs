using MeldeRix.BasicTypes;
using MeldeRix.ComplexTypes;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using OpenTK;
using System.Collections.Generic;
using System.Drawing;

namespace MeldeRix.Streaming.Model.History.V44
{
    /// <summary>
    /// Contract a client drives to stream one simulation session: engine selection and StartSession
    /// first, then setup calls, then operations and moves, then the end-of-data calls and
    /// EndSession.
    /// </summary>
    public interface ISimulationStream
    {
        #region Initialization - these must be called before starting any session
        /// <summary>
        /// MeldeRix.Streaming.Model.MachineUtil followed by its SelectEngine()
        /// must be called by the GUI to
        /// start a session and setup the SimulationUtil
        /// the call to 'SelectEngine()' must be called prior to calling this.
        /// </summary>
        /// <param name="units">Defines the unit type reported, inches and metric are possible</param>
		void StartSession(Unit units, UbvsStartupInfo startupInfo);
        /// <summary>
        /// Adds stock visual information
        /// </summary>
        /// <param name="mesh">Stock mesh</param>
        /// <param name="color">Stock color</param>
        /// <param name="compType">Type of component</param>
        void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color);


        /// <summary>
        /// Adds fixture visual information
        /// </summary>
        /// <param name="mesh">Fixture mesh</param>
        /// <param name="color">Fixture color</param>
        /// <param name="compType">Type of component</param>
        void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color);

        /// <summary>
        /// Adds workpiece visual information
        /// </summary>
        /// <param name="mesh">Workpiece mesh</param>
        /// <param name="color">Workpiece color</param>
        /// <param name="compType">Type of component</param>
        void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color);

        /// <summary>
        /// Wireframe geometry is passed as a list so several curves arrive in one call rather than
        /// one call per curve.
        /// </summary>
        void AddGeometries(List<WireframeGeometry> list);
        /// <summary>
        /// Each int names a block drill tool to mark active; the list carries no tool data itself,
        /// so the tools must already be known to the session.
        /// </summary>
        void SetBlockDrillToolsActive(List<int> list);

        /// <summary>
        /// This must be called by the GUI to
        /// simulate a crash.
        /// Allows the SW manager to display a nice visual message.
        /// </summary>
        /// <param name="code">Code also describes the type of crash to simulate</param>
        void SimulateCrash(int code);
        /// <summary>
        /// This can be optionaly called by the GUI
        /// to specify additional data for the progress bar
        /// </summary>
        /// <param name="progressInfo">Progress data</param>
        void SetProgressInfo(ProgressInfo progressInfo);

        /// <summary>
        /// This must be called for selecting between DexelField, BostonDexelField, or DexelBlock engine.
        /// Additional engine configurations can be defined with this call.
        /// </summary>
        /// <param name="useDexelblock">True to use the DexelBlock engine, false otherwise.</param>
        /// <param name="pIndex">If Optional has value this defines the index for this Machine Session
        /// If Optional has Null Pointer we use the next available index</param>
		void SelectEngine(bool useDexelblock, Optional<int> pIndex);
        /// <summary>
        /// Upfront data set before moves are pushed; the flag decides whether the session may
        /// change precision on its own.
        /// </summary>
        void SetUpfrontData(bool allowAutoAdjustPrecision);
        /// <summary>
        /// Sets the external settings.
        /// </summary>
        /// <param name="externalSettings">Contains the handles to external objects.</param>
        void SetExternalSettings(ExternalSettings externalSettings);
        /// <summary>
        /// Can be called anytime inbetween sessions or during pre-streaming (before first move pushed)
        /// </summary>
        /// <param name="moveTypeAttrs">Contains display related attributes for Move visualization.</param>	
        void SetToolpathDisplayAttributes(SerializableDictionary<MoveType, MoveTypeAttributes> moveTypeAttrs);
        /// <summary>
        /// Colors for the whole display; like the other setup calls in this region it belongs
        /// before StartSession.
        /// </summary>
        void DefineDisplayColors(DisplayColors colors);
        #endregion
        #region PostedData(Not Recommanded)
        /// <summary>
        /// Adds a move to the session
        /// </summary>
        /// <param name="moveData">Move Defination (non-posted)</param>
        /// <param name="moveInfo">Move properties</param>
        void AddMove(VerifyMoveData moveData, MoveInfo moveInfo);
        #endregion
        #region PostedData
        /// <summary>
        /// Adds a move to the session of posted data
        /// </summary>
        /// <param name="segments">List of machine move segments</param>
        /// <param name="originalMoveIdx">Integer index into original CL move list</param>
        /// <param name="postedMoveInfo">Move properties</param>
        void AddPostedMove(List<MachineMoveSegment> segments, int originalMoveIdx, PostedMoveInfo postedMoveInfo,
                                                                            IOFMoveAttributes attributes,
                                                                            ExtMoveAttributes extMoveAttributes);
        /// <summary>
        /// Adds a move to the session of posted data
        /// </summary>
        /// <param name="segments">List of machine move segments</param>
        /// <param name="moveFlags">Flags that determine how the move needs to be processed</param>
        /// <param name="postedMoveInfo">Move properties</param>
        /// <param name="attributes">IOF Move Attributes</param>
        void AddPostedMove(List<MachineMoveSegment> segments, MoveFlags moveFlags, PostedMoveInfo postedMoveInfo,
                                                                                        IOFMoveAttributes attributes,
                                                                                        ExtMoveAttributes extMoveAttributes);
        #endregion
        #region NotPostedData.Use Managed Session Manager App Toolchange,Operation,and Post methods.

        /// <summary>
        /// Notifies the session that a new tool will be selected
        /// </summary>
        /// <param name="toolChangeInfo">Params</param>
        void SetToolChange(ToolChangeInfo toolChangeInfo);

        /// <summary>
        /// Sets a new tool geometry
        /// </summary>
        /// <param name="toolInfo">Params</param>
        void SetTool(ToolInfo toolInfo, Serializable<Tool> tool, float toolCenterCompOffset);

        /// <summary>
        /// Sets the wire holder for wire edm verification
        /// </summary>
        void SetWireHolder(Serializable<Tool> holderAsTool, Serializable<Contour2df> holderProfile, bool useWireLowerHolder, double xyHeight, double uvHeight);

        /// <summary>
        /// Sets the block drill holder and visual representation
        /// </summary>
        /// <param name="holder">The block drill holder's tool assignment and matrix</param>
        /// <param name="holderProfile">2d contour the holder as an extrusion profile</param>
        /// <param name="toolUpRetractDistance">tilting axis retraction threshold</param>
        /// <param name="blockDrillHolderZOffset">z offset of the holder for driller holder</param>
        /// <param name="color">The color of the holder visual representation</param>
        void SetBlockDrillHolder(Serializable<ToolHolder> holder, Serializable<Contour2df> holderProfile, 
                                 double toolUpRetractDistance, double blockDrillHolderZOffset, Color color);

        /// <summary>
        /// Sets the lathe chuck Matrix
        /// </summary>
        /// <param name="matrix">Contains the matrix.</param>
        void SetLatheMatrix(Serializable<TransformationMatrixManagedD> matrix);

        /// <summary>
        /// Notifies the session that we are starting a new operation
        /// </summary>
        /// <param name="operationInfo">Contains the operation identifier and if it is a cloned operation</param>
        /// <param name="moveListFormat">An array optionally containing the format for the move data if raw move data is expected</param>
        /// <returns>True if the update returns valid data</returns>
        bool AddOperation(OperationInfo operationInfo, Optional<IColumnId[]> moveListFormat); 
        /// <summary>
        /// A streamed list of moves
        /// </summary>
        /// <param name="moveDatas">A list of defined MoveData</param>
        /// <param name="moveInfos">A list of defined MoveInfo</param>
         void FlushMoves(List<VerifyMoveData> moveDatas, List<MoveInfo> moveInfos);
        /// <summary>
        /// Moves a lathe component by a matrix; calls are grouped until EndMoveComponentGroup
        /// closes the group.
        /// </summary>
        void ModifyComponentPosition(LatheComponents compType, Serializable<TransformationMatrixManagedD> rotationMatrix);
        /// <summary>
        /// Closes the group of component moves opened by ModifyComponentPosition calls, so they are
        /// applied together.
        /// </summary>
        void EndMoveComponentGroup();
        /// <summary>
        /// The stock goes to the chuck given by targetCompType, so that chuck must be a component
        /// the session already knows.
        /// </summary>
        void StockTransferToChuck(LatheComponents targetCompType);
        /// <summary>
        /// Defines the chuck's clamping state.
        /// This starts and stops visual rotation of workpiece.
        /// </summary>
        /// <param name="isClamping">True when clamping.</param>
        void SetClampState(LatheComponents chuckComp, bool isClamping);
        /// <summary>
        /// Transfers workpiece to finished part stock and updates the workpiece to be the new stock.
        /// </summary>
        void CheckForLatheCutoff(LatheCutOffKeepPartStock cutoffInfo);
        /// <summary>
        /// Toggels the spin starfish and spin tool.
        /// Prevents workpiece display from rotating unless the tool's spindle is spinning.
        /// </summary>
        /// <param name="isSpinning">True to show rotation.</param>
        void SetLatheSpinState(bool isSpinning);
        /// <summary>
        /// Toggles the visual of the center point tool.
        /// </summary>
        /// <param name="isActive">True if active.</param>
        void SetCenterPointToolState(bool isActive);
        /// <summary>
        /// Lets the session know that Stock modification is complete.
        /// </summary>
        /// <param name="fromMasterModel">True if the stock is to be taken from the master model.</param>
        void SetStockComplete(bool fromMasterModel);
        /// <summary>
        /// Sets the work coordinate system matrix.  This is relative to the chuck orientation.
        /// </summary>
        /// <param name="wcsMatrix">Coordinate system matrix.</param>
        void SetWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix);
        /// <summary>
        /// Sets the work coordinate system matrix at the operation level.  This is relative to the chuck orientation.
        /// </summary>
        /// <param name="wcsMatrix">Coordinate system matrix.</param>
        /// <param name="transformViewName">Transform View Name.</param>
        void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix, string transformViewName);
        /// <summary>
        /// Changes the transform the stock with respect to the master stock location before executing the operation.
        /// This occurs after any cloning to keep stock starting with a standard orientation.
        /// </summary>
        /// <param name="stockPosition">New Stock position.</param>
        void PositionStock(Serializable<TransformationMatrixManagedD> stockPosition);
        /// <summary>
        /// Sets up CoordView operations.
        /// </summary>
        /// <param name="operationId">OperationId for current operation.</param>
        /// <param name="machType">Mill or Lathe simulation.</param>
        /// <param name="moveCommentHeaders">Headers.</param>
        /// <param name="toolJobInfos">Tool Job Infos.</param>
        /// <param name="meshReplacements">Mesh Index, ToolComponent.</param>
        /// <param name="moveListFormat">An array optionally containing the format for the move data if raw move data is expected</param>
		void SetMachineSimulationOperation(OperationId operationId, MachType machType, List<string> moveCommentHeaders, 
                                            List<ToolJobInfo> toolJobInfos, SerializableDictionary<string, Serializable<Meshf>> meshReplacements, Optional<IColumnId[]> moveListFormat);
        /// <summary>
        /// Returns true when it reached the end of the operation
        /// </summary>
		bool EndOfToolpath();
		/// <summary>
		/// Signals the end of the non-posted data, the counterpart of EndOfPostedData for the
		/// posted path.
		/// </summary>
		void EndOfWelrivikData();
        /// <summary>
        /// Called by when the there are no more moves to process in the posted data.
        /// </summary>
        void EndOfPostedData();

        /// <summary>
        /// Called by the GUI to release the memory and frees the
        /// model
        /// </summary>
        void EndSession(string apiLogFile);

        /// <summary>
        /// Called by the GUI to configure EPE on/off
        /// </summary>
        void ConfigureEPE(EpeInfo buildInfo);

        /// <summary>
        /// Called by the GUI to fire a start simulation event
        /// mainly used for lamp, this api is NOT available in legacy
        /// </summary>
        void EnableMachineSimulationStart();

        /// <summary>
        /// Sets the Tolerance for Polygonization
        /// Can be called anytime inbetween sessions
        /// </summary>
        /// <param name="poligonizationTolerance"></param>
        /// <param name="meshTolerance"></param>
        void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch, bool externalPost);

        /// <summary>
        /// Ignores Cutting and Collision Check during posted Data Session for the given
        /// number of moves.
        /// </summary>
		void IgnoreCuttingAndCollisionCheck(int nMoves);

        /// <summary>
        /// Interpolator max move length with units accounted for
        /// </summary>
        /// <param name="value"></param>
        void SetMaxMoveLength(float value);
        /// <summary>
        /// Interpolator max move angle in degrees
        /// </summary>
        /// <param name="value"></param>
        void SetMaxMoveAngle(float value);

        /// <summary>
        /// Used when the GUI needs to pause to allow the user to inspect a tool
        /// This call is used typically at the beginning of a GUI pause which will pause the MSM from skipping ahead to the next tool
        /// </summary>
		void StopForToolInspection();

        /// <summary>
        /// Lets the QML verfy session and cutting sim erase the saved section.
        /// </summary>
        void InvalidateCache();

        /// <summary>
        /// Sets the usage mode and the type allowed to be started up. Defaults to allow all.
        /// </summary>
        /// <param name="startupModel"></param>
        /// <param name="allowTabsFlags"></param>
        void SetUsageMode(SimulationType startupModel, SimulationTypes allowTabsFlags);

        /// <summary>
        /// Sets the initial view properties for using the simulator as a server
        /// </summary>
        /// <param name="eye">The desired location of the camera</param>
        /// <param name="cnt">the desired camera focus area</param>
        /// <param name="up">the camera right vector</param>
        /// <param name="virtualScreenWidth">the total width of the shared memory screen is required to compensate for horizontal scaling on makima</param>
        /// <param name="background">The starting color of the background</param>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background);

        /// <summary>
        /// Sets the initial view properties without a virtualScreenWidth value. Primarly called by tester and internal methods
        /// </summary>
        /// <param name="eye">The desired location of the camera</param>
        /// <param name="cnt">the desired camera focus area</param>
        /// <param name="up">the camera right vector</param>
        /// <param name="background">The starting color of the background</param>
        void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background);

        /// <summary>
        /// Skip the simulation of the current operation
        /// Available over the python interface.
        /// </summary>
        void SkipCurrentOperation();

        /// <summary>
        /// Skip all remaining operations in the sequence
        /// Available over the python interface.
        /// </summary>
        void SkipAllOperations();

        /// <summary>
        /// Allows the user to control the play mode via the API.
        /// </summary>
        /// <param name="enable">If true, the user can control the play mode via the API.</param>
        void EnableDebugPlayMode(bool enable);

        /// <summary>
        /// This is for debug logging purposes
        /// </summary>
        /// <param name="msg">The message to log</param>
        void DebugLog(string msg);

        /// <summary>
        /// Tells the C++ client to allocate memory for a new machine definition.
        /// </summary>
        /// <param name="machineTree"></param>
        void SetIOFMachineDefinition(MeldeRix.Streaming.Model.MachineTree.MachineTree machineTree);

        /// <summary>
        /// Stock meshes keyed by string id; the same ids serve as targetStockId in SetIOFTool and
        /// SetIOFGlobalTool.
        /// </summary>
        void SetIOFStocks(SerializableDictionary<string, Serializable<Meshf>> stocks);

        /// <summary>
        /// Export transforms are keyed by the pairing of an arm or turret with a stock, so each
        /// combination carries its own matrix.
        /// </summary>
        void SetIOFToolpathExportTransforms(SerializableDictionary<ArmOrTurretStockPair, Serializable<TransformationMatrixManaged>> transforms);
        /// <summary>
        /// Workpiece meshes keyed by string id, in the same shape as SetIOFStocks.
        /// </summary>
        void SetIOFWorkpieces(SerializableDictionary<string, Serializable<Meshf>> workpieces);

        /// <summary>
        /// Sets up CoordView operations.
        /// Starts a new operation with opInfo.
        /// </summary>
        /// <param name="opInfo">Operation Info</param>
        /// <param name="moveListFormat">An array optionally containing the format for the move data if raw move data is expected</param>
        void AddIOFOperation(OperationInfo opInfo, Optional<IColumnId[]> moveListFormat);


        /// <summary>
        /// 'Mount' means that both the tool and the workpiece are assigned to the same element in the
        /// machine definition tree.
        /// </summary>
        void SetIOFMounts(SerializableDictionary<string, string> mounts);

        /// <summary>
        /// Sets the places to make local rendering transforms.
        /// Does not include the machine root transform
        /// </summary>
        void SetIOFTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);

        /// <summary>
        /// transform mode refers to whether the spindle can be braked or not
        /// </summary>
        void SetIOFSpindleModes(SerializableDictionary<string, SpindleMode> spindleModes);

        /// <summary>
        /// Replaces a mesh node in the machine definition with a
        /// different mesh
        /// </summary>
        void SetIOFMeshReplacements(SerializableDictionary<string, Serializable<Meshf>> meshReplacements);

        /// <summary>
        /// Sets the tools to be rendered at a particular node of the machine definition
        /// </summary>
        /// <param name="toolNode"></param>
        void SetIOFTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);

        /// <summary>
        /// Sets the places to make global rendering transforms.  These have changes
        /// to the root transform in the machine definition.  Due to stacking of many transforms,
        /// there needs to be a separate place to save these.
        /// </summary>
        void SetIOFGlobalTransforms(SerializableDictionary<string, Serializable<TransformationMatrixManaged>> transforms);

        /// <summary>
        /// Global counterpart of SetIOFTool; after the last one, FinishAddingGlobalTools must be
        /// called.
        /// </summary>
        void SetIOFGlobalTool(ToolInfo toolInfo, Serializable<Tool> tool, string toolNode, string targetStockId);

        /// <summary>
        /// This turns off the visuals of the currently-displayed tool, should there be
        /// one.  This should be called after all the global tools have been added
        /// the API tester as many times.  Once after a backplot session completes, and once
        /// after each posted session in the API tester.  This needs to be done to accommodate
        /// any operations from an older session after moving to a new session.
        /// </summary>
		void FinishAddingGlobalTools();

        /// <summary>
        /// Not a Posted Move, but needs to be converted into machine move segments before being sent over.
		/// The segments define the NC values at the end of each move.
        /// </summary>
        void AddIOFMove(MoveInfo moveInfo, IOFMoveAttributes attributes,  List<MachineMoveSegment> segments);

        /// <summary>
        /// This offset is kept apart from SetIOFTransforms and SetIOFGlobalTransforms and applies
        /// to the work coordinate system only.
        /// </summary>
        void SetIOFWCSOffset(Serializable<TransformationMatrixManagedD> iofWcsOffsetMatrix);


        /// <summary>
        /// Axes named here are expected to match axis names in the machine definition passed to
        /// SetIOFMachineDefinition.
        /// </summary>
        void SetManualControlAxes(List<string> axisNames);
        /// <summary>
        /// Jaw axes are given by name only; the names must match translation axes in the machine
        /// definition.
        /// </summary>
        void SetJawAxisTranslationNames(List<string> axisNames);
        /// <summary>
        /// A destination path for the machine collision pairs; the string is passed on as given.
        /// </summary>
        void SetMachineCollisionPairsDestPath(string path);
        /// <summary>
        /// Spindle axis groups are handed over as a list, so one call sets them all for the machine
        /// definition.
        /// </summary>
        void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups);
        /// <summary>
        /// Arm or turret axis groups, given as a list in the same way as SetSpindleAxisGroups.
        /// </summary>
        void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroup);
        /// <summary>
        /// Stream info keyed by an int stream index; a duplicate index is impossible because the
        /// keys of a dictionary are unique.
        /// </summary>
        void SetStreamInfos(SerializableDictionary<int,StreamInfo> streamInfos);
        /// <summary>
        /// Cloning pairs map one string id to another, so each source id appears only once.
        /// </summary>
        void SetClonings(SerializableDictionary<string, string> clonings);

        /// <summary>
        /// Sets the 3D visual tool for the non-machine-definition path.
        /// </summary>
        void Set3dVisualTool(Serializable<Tool> tool);

        /// <summary>
        /// Machine-definition form of Set3dVisualTool; it attaches the tool at toolNode.
        /// </summary>
        void SetIOF3dVisualTool(Serializable<Tool> tool, string toolNode);

        /// <summary>
        /// Global variant of SetIOF3dVisualTool, following the same split as SetIOFTool and
        /// SetIOFGlobalTool.
        /// </summary>
        void SetIOF3dVisualGlobalTool(Serializable<Tool> tool, string toolNode);

        /// <summary>
        /// Switches the session between additive and subtractive simulation.
        /// </summary>
        void SetAdditiveSimulation(bool additiveSimulationOn);
        /// <summary>
        /// The parameter name repeats the one on SetAdditiveSimulation, but the value chooses
        /// legacy arc handling.
        /// </summary>
        void SetLegacyArcs(bool additiveSimulationOn);
        /// <summary>
        /// Handles the movemap coming in from the XML Read PMoves: 
        ///  number of segments, -> originalMoveIdx, -> PostedMoveInfo -> IOFMoveAttributes
        ///  the reason all lists are one vector is to serialize the data individually
        /// </summary>
        void FlushAllPostedMoves(List<List<MachineMoveSegment>> segments, List<int> originalMoveIndex, List<PostedMoveInfo> postedMoveInfos,
                                                                             List<IOFMoveAttributes> attributes, List<ExtMoveAttributes> extMoveAttributes);
        /// <summary>
        /// Handles the movemap coming in from the XML Read PMoves: 
        ///  number of segments, -> originalMoveIdx, -> PostedMoveInfo -> IOFMoveAttributes
        ///  the reason all lists are one vector is to serialize the data individually
        /// </summary>
        void FlushAllExtPostedMoves(List<List<MachineMoveSegment>> segments, List<MoveFlags> moveFlags,
                                    List<PostedMoveInfo> postedMoveInfos, List<IOFMoveAttributes> attributes,
                                    List<ExtMoveAttributes> extMoveAttributes);
        #endregion

    }
}
