using System;
using System.Linq;
using MeldeRix.Streaming.Model.Enums;
using MeldeRix.Streaming.Model.History.V30;
using MeldeRix.Streaming.Model.History.V31;
using MeldeRix.Streaming.Model.History.V37;

namespace MeldeRix.Streaming.Model.History.V29
{
    [JetBrains.Annotations.UsedImplicitly]
    [TargetsVersion("Retrieve MW_SIMULATION_START index from current move")]
    class SimulationStreamAdapter
        : History.V30.SimulationStreamAdapter, V29.ISimulationStream
    {
        public SimulationStreamAdapter(Model.ISimulationStream proxy)
            : base(proxy)
        {
        }

        /// <summary>
        /// A WelrivikStartupInfo must be checked first because it derives from UbvsStartupInfo.
        /// Without that check it would go through the base conversion and lose its Welrivik fields.
        /// </summary>
        public void StartSession(Unit units, V29.UbvsStartupInfo startupInfo)
        {
            if (startupInfo is V29.WelrivikStartupInfo welrivikStartupInfo)
            {
                StartSession(units, ForwardConverter.Convert<V44.WelrivikStartupInfo, V29.WelrivikStartupInfo>(welrivikStartupInfo));
                return;
            }
            StartSession(units, ForwardConverter.Convert<V44.UbvsStartupInfo, V29.UbvsStartupInfo>(startupInfo));
        }
    }
}
