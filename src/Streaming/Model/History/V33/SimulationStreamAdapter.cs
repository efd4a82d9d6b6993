/*
 * Keeps the one-argument SetOperationWCSMatrix for this version and forwards it to the
 * two-argument V34 form; every other member is inherited from the V34 adapter.
 */
using MeldeRix.Streaming.Model.History.V33;
using MeldeRix.Streaming.Model.History.V34;
using System;

namespace MeldeRix.Streaming.Model.History
{
    namespace V33
    {
        [TargetsVersion("Arc attribute used by CncSim for EPE")]
        internal class SimulationStreamAdapter : V34.SimulationStreamAdapter, ISimulationStream
        {
            #region Construction and Initialization

            public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy) : base(proxy)
            {
            }

            #endregion Construction and Initialization

            #region Public Methods

            public void SetOperationWCSMatrix(Serializable<TransformationMatrixManagedD> wcsMatrix)
            {
                // Callers of this version supply no second value, so an empty string is passed in
                // its place.
                base.SetOperationWCSMatrix(wcsMatrix, string.Empty);
            }

            #endregion Public Methods
        } // End of class
    } // End of V33 namespace
} // End of MeldeRix.Streaming.Model.History
