using System;
using System.Collections.Generic;
using System.Linq;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>
    /// Hands out the toolpath creators of a session. Each creator is made on its first request
    /// and then shared, so all toolpath renderers of one kind read the same walk: the verify
    /// creators walk DataProvider.VerifyOperations, the machine creators DataProvider.MachineOperations
    /// and the IOF creators IOFData.Operations.
    /// </summary>
    public class ToolpathCreatorProvider : IToolpathCreatorProvider, IDisposable
    {
        private readonly object m_lock = new object();
        private readonly DataProvider m_data;
        private readonly ISimStreamParameterAdapter m_parameters;
        private readonly IExceptionHandler m_exceptionHandler;
        private VerifyToolpathCreator m_verifyCreator;
        private VerifyToolpathCreator m_verifyWireCreator;
        private readonly Dictionary<ToolStockPair, MachineToolpathCreator> m_machineCreators = new Dictionary<ToolStockPair, MachineToolpathCreator>();
        private readonly Dictionary<ArmOrTurretStockPair, MachineToolpathCreator> m_iofCreators = new Dictionary<ArmOrTurretStockPair, MachineToolpathCreator>();
        private bool m_disposed;

        public ToolpathCreatorProvider(DataProvider data, ISimStreamParameterAdapter parameters, IExceptionHandler exceptionHandler)
        {
            m_data = data ?? throw new ArgumentNullException(nameof(data));
            m_parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            m_exceptionHandler = exceptionHandler ?? throw new ArgumentNullException(nameof(exceptionHandler));
        }

        public IToolpathCreator GetVerifyTPCreator()
        {
            lock (m_lock)
            {
                return m_verifyCreator ?? (m_verifyCreator = new VerifyToolpathCreator(m_data.VerifyOperations, m_exceptionHandler, m_parameters, false));
            }
        }

        public IToolpathCreator GetVerifyWireTPCreator()
        {
            lock (m_lock)
            {
                return m_verifyWireCreator ?? (m_verifyWireCreator = new VerifyToolpathCreator(m_data.VerifyOperations, m_exceptionHandler, m_parameters, true));
            }
        }

        /// <summary>
        /// Follows the tool with the pair's tool id wherever an operation loads it, in the frame of
        /// the pair's stock node.
        /// </summary>
        public IToolpathCreator GetMachineTPCreator(ToolStockPair key)
        {
            lock (m_lock)
            {
                if (!m_machineCreators.TryGetValue(key, out MachineToolpathCreator creator))
                {
                    string stockIdText = key.StockId.ToString();
                    string stockName = key.StockName;
                    int toolId = key.ToolId;
                    creator = new MachineToolpathCreator(new MachineToolpathCreator.CreatorSettings(
                        m_data.MachineOperations, m_exceptionHandler, m_data.MachineTree, false,
                        (simulator, operation) => FindToolNode(simulator, operation.Tools.Where(x => x.Value.Tool.ToolId == toolId)),
                        simulator => simulator.GetAllNodes<CNCSim.StockNode>().FirstOrDefault(x => x.CustomData == stockIdText)
                                     ?? FindNode(simulator, stockName)));
                    m_machineCreators.Add(key, creator);
                }
                return creator;
            }
        }

        /// <summary>
        /// Follows the tools on the axes of the pair's arm or turret that are meant for the pair's
        /// stock (or for no stock in particular), in the frame of the stock node of that name.
        /// </summary>
        public IToolpathCreator GetIOFTPCreator(ArmOrTurretStockPair key)
        {
            lock (m_lock)
            {
                if (!m_iofCreators.TryGetValue(key, out MachineToolpathCreator creator))
                {
                    string stockName = key.Stock;
                    HashSet<string> axes = new HashSet<string>(
                        m_data.ArmOrTurretAxisGroups?.FirstOrDefault(x => x.GroupName == key.Stream)?.AxesInOrderAsFoundInMachine
                        ?? Enumerable.Empty<string>());
                    IOFData iofData = m_data.IOFData;
                    creator = new MachineToolpathCreator(new MachineToolpathCreator.CreatorSettings(
                        iofData.Operations, m_exceptionHandler, m_data.MachineTree, true,
                        (simulator, operation) => FindToolNode(simulator,
                            operation.Tools.Concat(iofData.GlobalTools ?? Enumerable.Empty<KeyValuePair<string, ToolJob>>())
                                .Where(x => !x.Value.TargetStockId.HasValue || x.Value.TargetStockId.Value == stockName),
                            node => node.FindAllAbove<CNCSim.AxisNode>().Any(axis => axes.Contains(axis.Name))),
                        simulator => FindNode(simulator, stockName)));
                    m_iofCreators.Add(key, creator);
                }
                return creator;
            }
        }

        private static CNCSim.MachineItemNode FindNode(CNCSim.Simulator simulator, string name)
        {
            return string.IsNullOrEmpty(name) ? null : simulator.GetNodesByName(name).FirstOrDefault();
        }

        /// <summary>
        /// The first tool node named by the jobs that passes the filter.
        /// </summary>
        private static CNCSim.MachineItemNode FindToolNode(CNCSim.Simulator simulator, IEnumerable<KeyValuePair<string, ToolJob>> jobs,
                                                          Func<CNCSim.MachineItemNode, bool> filter = null)
        {
            return jobs.Select(x => FindNode(simulator, x.Key))
                       .FirstOrDefault(x => x != null && (filter == null || filter(x)));
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                if (m_disposed)
                    return;
                m_disposed = true;
                m_verifyCreator?.Dispose();
                m_verifyWireCreator?.Dispose();
                foreach (var creator in m_machineCreators.Values.Concat(m_iofCreators.Values))
                {
                    creator.Dispose();
                }
                m_machineCreators.Clear();
                m_iofCreators.Clear();
            }
        }
    }
}
