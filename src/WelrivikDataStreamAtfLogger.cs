/*
 * Turns each streaming simulation call into one text line. The overridden API methods pass their
 * reflected method and some of their arguments to Log, which writes the method name and then
 * formats each argument by its runtime type. Some overrides record fewer arguments than they
 * receive, and a few write nothing at all. Log keeps per-call lists so that a list argument seen
 * earlier in the same call can be paired by index with a later one. The supplied TextWriter is
 * closed on EndSession or Dispose, so once it is handed over the logger effectively owns it.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;

namespace MeldeRix
{
    /// <summary>
    /// Logs api actions to text file in "Api action format"
    /// </summary>
    public class WelrivikDataStreamAtfLogger : SimulationStreamLogger, IDisposable
    {
        /// <summary>
        /// Destination of every line; each Log call flushes it, and Close, reached from EndSession
        /// or Dispose(true), closes it.
        /// </summary>
        private readonly TextWriter writer;
        /// <summary>
        /// Guards Dispose so that repeated calls, or the finalizer running after an explicit
        /// Dispose, do nothing more.
        /// </summary>
        private bool disposed = false;

        public WelrivikDataStreamAtfLogger(TextWriter stream)
        {
            writer = stream;
        }

        ~WelrivikDataStreamAtfLogger()
        {
            // Passes false so that the finalizer never touches the writer, a managed object that
            // may already have been finalized.
            this.Dispose(false);
        }

        /// <summary>
        /// Closes the writer only on the Dispose() path; from the finalizer it only marks the
        /// object disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposed == true)
                return;

            if (disposing)
                this.Close();

            disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already done all the work, so the finalizer is taken off the
            // queue.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Starts a new Machine Simulation session
        /// Sets the model units for the session
        /// </summary>
        /// <param name="units">units Inch or Metric</param>
        /// <param name="startupInfo"></param>
        public override void StartSession(Unit units, UbvsStartupInfo startupInfo)
        {
            // Only the method name is recorded, because units and startupInfo are not passed to
            // Log, so the line reads just StartSession.
            this.Log(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        ///  Adds a piece of stock to the machine's job session.
        /// </summary>
        /// <param name="compType"> Stock type (e.g. main stock, secondary stock, etc.)</param>
        /// <param name="mesh"> The STL machine compatible mesh to be drawn</param>
        /// <param name="color"> stock color</param>
        public override void AddStock(LatheComponents compType, Serializable<Meshf> mesh, Color color)
        {
            // Produces the component text, a mesh summary of point count, triangle count and
            // bounding box, and the color name, in that order.
            this.Log(MethodBase.GetCurrentMethod(), compType, mesh, color);
        }

        /// <summary>
        ///  Adds a piece of fixture aux part to the machine's job session.
        /// </summary>
        /// <param name="compType">fixture aux part type (e.g. chuck, tailstock, chamferinsert, tailpipe,
        /// steadyrest, follerrest).</param>
        /// <param name="mesh"> The STL machine compatible mesh to be drawn</param>
        public override void AddFixture(LatheComponents compType, Serializable<Meshf> mesh, Color color)
        {
            // The color argument is not passed, so fixture lines end after the mesh summary.
            this.Log(MethodBase.GetCurrentMethod(), compType, mesh);
        }

        public override void SetTolerances(float poligonizationTolerance, float meshTolerance, string thirdTabMsg, bool isAllowedToLaunch,
            bool externalPost)
        {
            // Only the two tolerances reach Log. With 1.23456 and 0.5 the line is "SetTolerances
            // poligonizationTolerance=1.235 meshTolerance=0.5". This works because Log looks up
            // parameter names by position and these are the first two parameters.
            this.Log(MethodBase.GetCurrentMethod(), poligonizationTolerance, meshTolerance);
        }

        /// <summary>
        /// Fixed position submodels
        /// Adds a piece of workpiece to the machine's job session.
        /// <param name="compType"> workpiece type (e.g. subworkpiece).</param>
        /// <param name="mesh"> The STL machine compatible mesh to be drawn</param>
        /// </summary>
        public override void AddWorkpiece(LatheComponents compType, Serializable<Meshf> mesh, Color color)
        {
            // Same layout as AddStock: component, mesh summary, color name.
            this.Log(MethodBase.GetCurrentMethod(), compType, mesh, color);
        }

        /// <summary>
        /// Call SetProgressInfo *before* adding the moves that constitute each ProgressInfo segment.
        /// </summary>
        public override void SetProgressInfo(ProgressInfo progressInfo)
        {
            // The ProgressInfo is not handed to Log, although Log has a case for it, so only the
            // name is written.
            this.Log(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// This function ends the Machine Simulation session.
        /// </summary>
        public override void EndSession(string apiLogFile)
        {
            // The closing line is written and flushed by Log before the writer is closed;
            // apiLogFile is not recorded.
            this.Log(MethodBase.GetCurrentMethod());
            // After this the writer is closed, so EndSession has to be the last call that reaches
            // Log.
            this.Close();
        }

        /// <summary>
        /// Set the orientation and position of the point of view of the operator.
        /// </summary>
        /// <param name="eye">is where the viewer is placed</param>
        /// <param name="cnt">is the point we are looking at</param>
        /// <param name="up">direction is a vector defining the top of the view (the vertical direction to the view plane)</param>
        /// <param name="virtualScreenWidth">is to define more accurately how near the the near clipping plane can be placed</param>
        public override void SetView(Vectorf eye, Vectorf cnt, Vectorf up, float virtualScreenWidth, ColorGradient background)
        {
            // Neither SetView overload passes its vectors or background, so both produce a bare
            // SetView line and cannot be told apart in the log.
            this.Log(MethodBase.GetCurrentMethod());
        }

        public override void SetView(Vectorf eye, Vectorf cnt, Vectorf up, ColorGradient background)
        {
            this.Log(MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// This override and the two that follow write nothing, so their calls leave no line in the
        /// log.
        /// </summary>
        public override void EnableDebugPlayMode(bool enable)
        {
        }

        public override void SetSpindleAxisGroups(List<SpindleAxisGroup> spindleAxisGroups)
        {
        }

        public override void SetArmOrTurretAxisGroups(List<ArmOrTurretAxisGroup> armOrTurretAxisGroups)
        {
        }

        /// <summary>
        /// Writes the method name, then one space-separated fragment per argument, then a newline
        /// and a flush. Arguments are matched by runtime type in the switch below. Several cases
        /// take the label from method.GetParameters()[i], which relies on p holding each argument
        /// at the same position as the method's own parameter.
        /// </summary>
        protected override void Log(MethodBase method, params object[] p)
        {
            this.writer.Write("{0} ", method.Name);

            // Per-call holders filled by one list argument and read by a later one in the same
            // call. A List<VerifyMoveData> must precede the List<MoveInfo>, and a
            // List<List<MachineMoveSegment>> must precede the List<int>, within p. Both start
            // empty on every call, so nothing carries over between calls.
            List<VerifyMoveData> verifyMoveDataList = new List<VerifyMoveData>();
            List<List<MachineMoveSegment>> extPostMachineMoveSegments = new List<List<MachineMoveSegment>>();

            for (int i = 0; i < p.Length; ++i)
            {
                switch (p[i])
                {
                    case Serializable<Meshf> _:
                        {
                            // Cast to BaseReadonlyMeshf to reach the point count, triangle count
                            // and bounding box; only this summary is written, never the geometry
                            // itself.
                            BaseReadonlyMeshf mesh = (BaseReadonlyMeshf)((Serializable<Meshf>)p[i]).Value;

                            writer.Write("Mesh:[noPoints={0} noTriangles={1} BoundingBox:[" + mesh.BoundingBox.ToString() + "]] ", mesh.PointCount, mesh.TriangleCount);
                            break;
                        }
                    // These values are written by ToString alone, with no parameter name, as are
                    // the next two cases.
                    case LatheComponents _:
                        {
                            writer.Write("{0} ", p[i].ToString());
                            break;
                        }
                    case LatheCutOffKeepPartStock _:
                        {
                            writer.Write("{0} ", p[i].ToString());
                            break;
                        }
                    case Streaming.Model.Enums.MoveType _:
                        {
                            writer.Write("{0} ", p[i].ToString());
                            break;
                        }
                    case bool _:
                        {
                            // Written as name=True or name=False using the parameter name at the
                            // same position.
                            writer.Write(method.GetParameters()[i].Name + "={0} ", p[i]);
                            break;
                        }
                    case float _:
                        {
                            // Floats and doubles use the 0.### format, so 2.71828 prints as 2.718
                            // and 3.0 prints as 3.
                            writer.Write(method.GetParameters()[i].Name + "={0:0.###} ", p[i]);
                            break;
                        }

                    case double _:
                        {
                            writer.Write(method.GetParameters()[i].Name + "={0:0.###} ", p[i]);
                            break;
                        }
                    case int _:
                        {
                            writer.Write(method.GetParameters()[i].Name + "={0} ", p[i]);
                            break;
                        }

                    case string _:
                        {
                            // Strings are quoted, giving name="text".
                            writer.Write(method.GetParameters()[i].Name + @"=""{0}"" ", p[i]);
                            break;
                        }
                    case VerifyMoveData _:
                        {
                            VerifyMoveData verifyMoveData = (VerifyMoveData)p[i];
                            // A single move is expanded in place by LogVerifyMoveData on the
                            // current line.
                            LogVerifyMoveData(verifyMoveData);
                            break;
                        }
                    case List<VerifyMoveData> _:
                        {
                            // Only stored here; it is printed when the List<MoveInfo> case pairs
                            // its entries by index.
                            verifyMoveDataList = (List<VerifyMoveData>)p[i];
                            break;
                        }
                    case List<MoveInfo> _:
                        {
                            List<MoveInfo> moveInfos = (List<MoveInfo>)p[i];
                            // Each MoveInfo starts its own AddMove line with the VerifyMoveData at
                            // the same index and then the MoveInfo text. The stored list therefore
                            // needs at least as many entries as moveInfos, and two moves give two
                            // AddMove lines after the method-name line.
                            for (int j = 0; j < moveInfos.Count; ++j)
                            {
                                writer.WriteLine();
                                writer.Write("AddMove ");
                                LogVerifyMoveData(verifyMoveDataList[j]);
                                writer.Write("{0} ", moveInfos[j].ToString());
                            }
                            break;
                        }
                    case List<MachineMoveSegment> _:
                        {
                            LogListMachineMoveSegment((List<MachineMoveSegment>)p[i]);
                            break;
                        }
                    case List<List<MachineMoveSegment>> _:
                        {
                            List<List<MachineMoveSegment>> machineMoveSegments = (List<List<MachineMoveSegment>>)p[i];
                            // For FlushAllExtPostedMoves each inner list becomes its own
                            // AddPostedMove line. For any other method the lists are only kept, so
                            // that a later List<int> in a FlushAllPostedMoves call can pair them
                            // with original move indices.
                            if (method.Name.Equals("FlushAllExtPostedMoves"))
                            {
                                for (int j = 0; j < machineMoveSegments.Count; ++j)
                                {
                                    writer.WriteLine();
                                    writer.Write("AddPostedMove ");
                                    LogListMachineMoveSegment(machineMoveSegments[j]);
                                }
                            }
                            else
                            {
                                extPostMachineMoveSegments = machineMoveSegments;
                            }
                            break;
                        }
                    case Serializable<Tool> _:
                        {
                            Tool tool = (Tool)((Serializable<Tool>)p[i]).Value;
                            this.writer.Write("Branch=");
                            // The branch label follows the tool's runtime class in the order
                            // tested here. Both sawing classes share TB_SAW, and any other class
                            // gives UNKNOWN_BRANCH.
                            if (tool is RevolvedTool)
                                this.writer.Write("TB_REVOLVED");
                            else if (tool is ExtrudedTool)
                                this.writer.Write("TB_EXTRUDED");
                            else if (tool is GenericSawingTool || tool is ChainSawTool)
                                this.writer.Write("TB_SAW");
                            else if (tool is WireTool)
                                this.writer.Write("TB_WIRE");
                            else
                                this.writer.Write("UNKNOWN_BRANCH");

                            // The three lengths come from GetToolPartLength with the Shoulder,
                            // Flute and All flags, and All is labelled OverallLength.
                            this.writer.Write(" ShoulderLength={0:0.###} FluteLength={1:0.###} OverallLength={2:0.###} ", tool.GetToolPartLength(ToolPartFlags.Shoulder), tool.GetToolPartLength(ToolPartFlags.Flute), tool.GetToolPartLength(ToolPartFlags.All));
                            break;
                        }
                    case Serializable<TransformationMatrixManagedD> _:
                        {
                            TransformationMatrixManagedD intf = ((Serializable<TransformationMatrixManagedD>)p[i]).Value;
                            writer.Write("[");
                            // Printed row by row: intf[j, 0..3] for j from 0 to 3 gives four
                            // parenthesised groups inside one pair of brackets.
                            for (int j = 0; j < 4; j++)
                                writer.Write("({0:0.###},{1:0.###},{2:0.###},{3:0.###})", intf[j, 0], intf[j, 1], intf[j, 2], intf[j, 3]);
                            writer.Write("] ");

                            break;
                        }
                    case Vectorf _:
                        {
                            // Vectors are labelled with their parameter name and written in the
                            // <x,y,z> form by WriteVector.
                            writer.Write(method.GetParameters()[i].Name + "=");
                            WriteVector(writer, (Vectorf)p[i]);
                            writer.Write(" ");
                            break;
                        }
                    case Vectord _:
                        {
                            writer.Write(method.GetParameters()[i].Name + "=");
                            WriteVector(writer, (Vectord)p[i]);
                            writer.Write(" ");
                            break;
                        }
                    case Color _:
                        {
                            // Uses Color.Name, so a known color prints by its name and any other
                            // color prints its hexadecimal ARGB name.
                            writer.Write("Color=<{0}> ", ((Color)p[i]).Name);
                            break;
                        }
                    case List<Polyline3df> _:
                        {
                            // Only the number of polylines is written, not their points.
                            writer.Write("{0} Polyline3df-Obj(s) ", ((List<Polyline3df>)p[i]).Count.ToString());
                            break;
                        }
                    case ToolInfo _:
                        {
                            ToolInfo toolInfo = (ToolInfo)p[i];
                            writer.Write("{0} ToolLengthCompensation={1} ToolType={2} ToolOffset={3} DrillIndex={4} ",
                                toolInfo.ToString(),
                                toolInfo.ToolLengthCompensation,
                                toolInfo.AggregateToolType,
                                toolInfo.ToolOffsetOnHolder,
                                toolInfo.DrillIndex);
                            // Both profiles are written as contour summaries; an empty tool
                            // profile gives ToolProfile:[0 items].
                            WriteContourParameter(writer, "ToolProfile", toolInfo.ToolProfile.Value);
                            WriteContourParameter(writer, "HolderProfile", toolInfo.HolderProfile.Value);
                            break;
                        }
                    case ToolChangeInfo _:
                        {
                            ToolChangeInfo toolChangeInfo = (ToolChangeInfo)p[i];
                            // Unlike the other fragments, this one ends without a trailing space.
                            writer.Write("ToolChange={0} Delay={1:0.##}", toolChangeInfo.ToolChangeState, toolChangeInfo.ToolChangeDelay.Seconds);
                            break;
                        }

                    case Serializable<Contour2d> _:
                        {
                            Contour2d contour2d = ((Serializable<Contour2d>)p[i]).Value;
                            // Labelled with the parameter name at this position and summarized by
                            // the Contour2d overload of WriteContourParameter.
                            WriteContourParameter(writer, method.GetParameters()[i].Name, contour2d);
                            break;
                        }
                    case Serializable<Contour2df> _:
                        {
                            Contour2df contour2df = ((Serializable<Contour2df>)p[i]).Value;
                            WriteContourParameter(writer, method.GetParameters()[i].Name, contour2df);
                            break;
                        }
                    case List<WireframeGeometry> _:
                        {
                            List<WireframeGeometry> wireframeGeometries = (List<WireframeGeometry>)p[i];
                            // The count ends with WriteLine, so the geometries start on a new
                            // line. Output is capped at 500 geometries, 500 polylines per geometry
                            // and 500 points per polyline, with "..." marking each cut.
                            writer.WriteLine(wireframeGeometries.Count.ToString() + " Geometries(s) ");
                            int maxNoOfGeometries = 500;
                            int maxNoOfPolylinesPerGeometry = 500;
                            int maxNoOfPointsPerPoyline = 500;
                            int geometryIndex = 0;
                            foreach (WireframeGeometry geometry in wireframeGeometries)
                            {
                                writer.Write("{0}=>[Polyline: ", geometryIndex);
                                int polylineIndex = 0;
                                foreach (Serializable<Polyline3df> polyline in geometry.PolyLines)
                                {
                                    writer.Write(" {0}=>[", polylineIndex);
                                    int pointIndex = 0;
                                    foreach (Vectorf v in polyline.Value.Points)
                                    {
                                        writer.Write("<{0:0.###},{1:0.###},{2:0.###}>, ", v.X,
                                            v.Y, v.Z);
                                        // The check runs after the point is written, so the 500th
                                        // point is followed by "..." even when it is the last one;
                                        // 499 points print without the marker.
                                        if (++pointIndex == maxNoOfPointsPerPoyline)
                                        {
                                            writer.Write("...");
                                            break;
                                        }
                                    }
                                    writer.WriteLine("]");
                                    // Same post-write check for polylines: the 500th polyline is
                                    // followed by "..." and the rest of this geometry is skipped.
                                    if (++polylineIndex == maxNoOfPolylinesPerGeometry)
                                    {
                                        writer.Write("...");
                                        break;
                                    }
                                }
                                writer.Write("");
                                // Stops after the 500th geometry in the same way.
                                if (++geometryIndex == maxNoOfGeometries)
                                {
                                    writer.Write("...");
                                    break;
                                }
                            }
                            break;
                        }
                    case UbvsStartupInfo _:
                        {
                            writer.Write("{0} ", p[i].ToString());
                            break;
                        }
                    case Unit _:
                        {
                            writer.Write("{0} ", p[i]);
                            break;
                        }
                    case ProgressInfo _:
                        {
                            writer.Write("{0} ", p[i].ToString());
                            break;
                        }
                    case OperationInfo _:
                        {
                            writer.Write("{0} ", p[i].ToString());
                            break;
                        }
                    case MoveInfo _:
                        {
                            writer.Write("{0} ", p[i].ToString());
                            break;
                        }
                    case List<object> _:
                        {
                            List<object> list = (List<object>)p[i];
                            // Only the element count of a generic object list is written.
                            writer.Write("{0} Object(s) ", list.Count.ToString());
                            break;
                        }
                    case List<int> _:
                        {
                            List<int> args = (List<int>)p[i];

                            // FlushAllPostedMoves pairs the j-th stored segment list with args[j]
                            // as origMoveIdx, so args needs at least as many entries as there are
                            // stored lists.
                            if (method.Name.Equals("FlushAllPostedMoves"))
                            {
                                for (int j = 0; j < extPostMachineMoveSegments.Count; ++j)
                                {
                                    writer.WriteLine();
                                    writer.Write("AddPostedMove ");
                                    LogListMachineMoveSegment(extPostMachineMoveSegments[j]);
                                    writer.Write("origMoveIdx={0} ", args[j]);
                                }
                            }
                            else
                            {
                                // For other methods the indices are written inline, so [4, 7]
                                // gives "2 indeces ( 4 7  ) ", with two spaces before the closing
                                // parenthesis.
                                writer.Write(args.Count.ToString() + " indeces ( ");
                                foreach (int n in args)
                                    writer.Write("{0} ", n);
                                writer.Write(" ) ");
                            }
                            break;
                        }
                    case List<string> _:
                        {
                            List<string> list = (List<string>)p[i];
                            // Every string list is labelled as axes and each item is quoted, so
                            // ["X", "Y"] gives 2 Axes "X" "Y".
                            writer.Write(list.Count.ToString() + " Axes ");
                            foreach (string item in list)
                                writer.Write("\"" + item + "\" ");
                            break;
                        }
                    case List<ToolJobInfo> _:
                        {
                            List<ToolJobInfo> toolJobInfos = (List<ToolJobInfo>)p[i];
                            writer.Write(toolJobInfos.Count.ToString() + " ToolJobs: ");
                            foreach (ToolJobInfo toolJobInfo in toolJobInfos)
                                writer.Write("(toolSlotNo={0}toolNode={1}) ", toolJobInfo.ToolNumber, toolJobInfo.ToolNodeName);
                            break;
                        }
                    case SimulationType _:
                        {
                            writer.Write("{0} ", p[i].ToString());
                            break;
                        }
                    case ExternalSettings _:
                        {
                            writer.Write("{0} ", p[i].ToString());
                            break;
                        }

                    case Dictionary<Streaming.Model.Enums.MoveType, MoveTypeAttributes> _:
                        {
                            Dictionary<Streaming.Model.Enums.MoveType, MoveTypeAttributes> moveTypeAttributesDict = (Dictionary<Streaming.Model.Enums.MoveType, MoveTypeAttributes>)p[i];

                            // Each entry prints its move type, enabled flag and line display
                            // attributes, ending with "; ".
                            foreach (KeyValuePair<Streaming.Model.Enums.MoveType, MoveTypeAttributes> kv in moveTypeAttributesDict)
                                writer.Write("{0} . [ IsEnabled={1} Display={2} ]; ", kv.Key, kv.Value.IsEnabled, kv.Value.LineDisplayAttributes);
                            break;
                        }
                    case Dictionary<string, Serializable<TransformationMatrixManaged>> _:
                        {
                            Dictionary<string, Serializable<TransformationMatrixManaged>> moveTypeAttributesDict = (Dictionary<string, Serializable<TransformationMatrixManaged>>)p[i];

                            // Each entry prints the key followed by its matrix, written row by row
                            // as in the single-matrix case.
                            foreach (KeyValuePair<string, Serializable<TransformationMatrixManaged>> kv in moveTypeAttributesDict)
                            {
                                writer.Write("{0} . [", kv.Key);
                                TransformationMatrixManaged intfT = kv.Value.Value;
                                for (int j = 0; j < 4; j++)
                                    writer.Write("({0:0.###},{1:0.###},{2:0.###},{3:0.###})", intfT[j, 0], intfT[j, 1], intfT[j, 2], intfT[j, 3]);
                                writer.Write("] ");

                            }
                            break;
                        }
                    // A null argument matches here before default and ends the call with an
                    // exception, which leaves the line without its newline and flush.
                    case null:
                        {
                            throw new InvalidOperationException("Cannot serialize object of the following type: " + p[i].GetType());
                        }
                    // Any type not listed above is dropped without output.
                    default:
                        {
                            break;
                        }
                }
            }
            // Ends this call's line and flushes, so the output is current after every call even if
            // Dispose never runs.
            writer.WriteLine();
            writer.Flush();
        }

        /// <summary>
        /// Writes the count, then each segment's axis values in order. Two segments give
        /// "numSegments=2 segments=[0 =&gt; axisValues=[X:1.5, Y:2], 1 =&gt; axisValues=[X:3]] ".
        /// The j &gt; 0 test and firstValue handle the comma separators between segments and
        /// between values.
        /// </summary>
        private void LogListMachineMoveSegment(List<MachineMoveSegment> moveSegments)
        {
            writer.Write("numSegments={0} segments=[", moveSegments.Count);
            for (int j = 0; j < moveSegments.Count; ++j)
            {
                if (j > 0)
                    this.writer.Write(", ");

                MachineMoveSegment segment = moveSegments[j];
                writer.Write("{0} => axisValues=[", j);

                bool firstValue = true;
                foreach (AxisValue axisValue in segment.AxisValues)
                {
                    if (!firstValue)
                        writer.Write(", ");
                    firstValue = false;
                    writer.Write("{0}:{1:0.###}", axisValue.Name, axisValue.Value);
                }
                writer.Write("]");
            }
            writer.Write("] ");
        }

        /// <summary>
        /// Writes the main CNC block and then the arc, threading, rotary and upper wire holder
        /// blocks, each only when its data is non-null. Everything goes on the current line and no
        /// newline is written.
        /// </summary>
        private void LogVerifyMoveData(VerifyMoveData moveData)
        {
            CNCData cncData = moveData.CNCData;
            writer.Write("CncMove ");
            writer.Write("[Position = ");
            WriteVector(writer, cncData.Position);
            writer.Write(" Orientation=");
            WriteVector(writer, cncData.Orientation);
            writer.Write(" ToolAngle={0:0.###} Feedrate={1:0.###} IsRapid={2}] ", cncData.ToolAngle, cncData.FeedRate, cncData.IsRapid);
            // NoCuttingOrCC is written under the label PositionMove.
            writer.Write(" ForceCollisionCheck={0} PositionMove={1} ", cncData.ForceCollisionCheck, cncData.NoCuttingOrCC);
            if (cncData.ToolContactPoint != null)
            {
                writer.Write(" ToolContactPoint=");
                WriteVector(writer, cncData.ToolContactPoint.Value);
            }
            if (moveData.ArcData != null)
            {
                // Reached only after the null check above; the same pattern holds for the
                // threading, rotary and upper holder data.
                Streaming.Model.ArcData arcData = (Streaming.Model.ArcData)moveData.ArcData;
                writer.Write("ArcData ");
                writer.Write("[center=");
                WriteVector(writer, arcData.Center);
                writer.Write(" normal=");
                WriteVector(writer, arcData.Normal);
                writer.Write(" sweepAngle={0:0.###} heightChange={1:0.###} radiusChange={2:0.###} isCW={3} isHelix={4}] ", arcData.SweepAngle, arcData.HeightChange, arcData.RadiusChange, arcData.IsClockwise, arcData.IsHelix);
            }

            if (moveData.ThreadingData != null)
            {
                ThreadingData threadingData = (ThreadingData)moveData.ThreadingData;
                writer.Write("ThreadingData [ThreadingPitch={0:0.###} ThreadingOffset={1:0.###} ] ", threadingData.Pitch, threadingData.Offset);
            }

            if (moveData.RotaryData != null)
            {
                RotaryData rotaryData = (RotaryData)moveData.RotaryData;
                writer.Write("RotaryData [angle={0:0.###}", rotaryData.Angle);
                writer.Write(" axis=");
                WriteVector(writer, rotaryData.Axis);
                writer.Write(" basePoint=");
                WriteVector(writer, rotaryData.BasePoint);
                writer.Write(" isInsideRotaryMove={0} ] ", rotaryData.IsInsideRotaryMove);
            }

            if (moveData.UpperWireHolderCNCData != null)
            {
                // cncData is reused for the upper holder. Its block omits ToolAngle and the
                // collision and contact fields, and ends with the wire holder axis.
                cncData = (CNCData)moveData.UpperWireHolderCNCData;
                writer.Write("UpperCncMove ");
                writer.Write("[Position = ");
                WriteVector(writer, cncData.Position);
                writer.Write(" Orientation=");
                WriteVector(writer, cncData.Orientation);
                writer.Write(" Feedrate={0:0.###} IsRapid={1}] ", cncData.FeedRate, cncData.IsRapid);
                writer.Write("WireHolderAxis [");
                WriteVector(writer, moveData.WireHolderAxis);
                writer.Write("] ");
            }
        }

        private void Close()
        {
            // Closes the writer that was passed to the constructor; reached from EndSession and
            // from Dispose(true).
            writer.Close();
        }

        private void WriteContourParameter(TextWriter writer, string parameterName, Contour2df contour)
        {
            // An empty contour prints name:[0 items] without reading start, end or box. Otherwise
            // the start and end points are written, then the box as minX, maxX, minY, maxY taken
            // from LowerLeft and UpperRight.
            if (contour.Count > 0)
                writer.Write(parameterName + ":[start=<{0:0.###},{1:0.###}> end=<{2:0.###},{3:0.###}> BoundingBox:[minX={4:0.###} maxX={5:0.###} minY={6:0.###} maxY={7:0.###}]] ",
                                contour.StartPoint.X,
                                contour.StartPoint.Y,
                                contour.EndPoint.X,
                                contour.EndPoint.Y,
                                contour.BoundingBox.LowerLeft.X,
                                contour.BoundingBox.UpperRight.X,
                                contour.BoundingBox.LowerLeft.Y,
                                contour.BoundingBox.UpperRight.Y);
            else
                writer.Write(parameterName + ":[0 items] ");
        }

        private void WriteContourParameter(TextWriter writer, string parameterName, Contour2d contour)
        {
            // Same output as the Contour2df overload, for double-precision contours.
            if (contour.Count > 0)
                writer.Write(parameterName + ":[start=<{0:0.###},{1:0.###}> end=<{2:0.###},{3:0.###}> BoundingBox:[minX={4:0.###} maxX={5:0.###} minY={6:0.###} maxY={7:0.###}]] ",
                                contour.StartPoint.X,
                                contour.StartPoint.Y,
                                contour.EndPoint.X,
                                contour.EndPoint.Y,
                                contour.BoundingBox.LowerLeft.X,
                                contour.BoundingBox.UpperRight.X,
                                contour.BoundingBox.LowerLeft.Y,
                                contour.BoundingBox.UpperRight.Y);
            else
                writer.Write(parameterName + ":[0 items] ");
        }

        private void WriteVector<T>(TextWriter writer, Point3d<T> vector)
        {
            // Prints three components at up to three decimals, so (1, 2.5, 0.12345) becomes
            // <1,2.5,0.123>.
            writer.Write("<{0:0.###},{1:0.###},{2:0.###}>", vector.X, vector.Y, vector.Z);
        }
    }
}
