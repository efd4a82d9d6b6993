/*
 * Accepts component calls whose component is a plain int and forwards each one to the inherited
 * V32 method after casting that int to LatheComponents, so older callers reach the newer typed API
 * unchanged. The class derives from the V32 adapter, so every member not redeclared here comes
 * from that newer version, and the constructor hands its proxy straight to it.
 */
using MeldeRix.Streaming.Model.History.V31;
using MeldeRix.Streaming.Model.History.V32;
using System;

namespace MeldeRix.Streaming.Model.History
{
    namespace V31
    {
        [TargetsVersion("Replaced Points On Surface with Tool Contact Points")]
        internal class SimulationStreamAdapter : V32.SimulationStreamAdapter, ISimulationStream
        {
            #region Construction and Initialization

            public SimulationStreamAdapter(MeldeRix.Streaming.Model.ISimulationStream proxy) : base(proxy)
            {
            }

            #endregion Construction and Initialization

            #region Public Methods

            public void AddWorkpiece(int compType, Serializable<Meshf> mesh, System.Drawing.Color color)
            {
                // The cast does no range check: any int converts, including values with no named
                // LatheComponents member, and is passed on as is.
                base.AddWorkpiece((LatheComponents)compType, mesh, color);
            }

            public void AddFixture(int compType, Serializable<Meshf> mesh, System.Drawing.Color color)
            {
                base.AddFixture((LatheComponents)compType, mesh, color);
            }

            public void AddStock(int compType, Serializable<Meshf> mesh, System.Drawing.Color color)
            {
                base.AddStock((LatheComponents)compType, mesh, color);
            }

            public void ModifyComponentPosition(int compType, Serializable<TransformationMatrixManagedD> rotationMatrix)
            {
                base.ModifyComponentPosition((LatheComponents)compType, rotationMatrix);
            }

            /// <summary>
            /// The same unchecked cast applies to the chuck component, and the clamp flag is
            /// forwarded unchanged.
            /// </summary>
            public void SetClampState(int chuckComp, Boolean isClamping)
            {
                base.SetClampState((LatheComponents)chuckComp, isClamping);
            }

            public void StockTransferToChuck(int targetCompType)
            {
                base.StockTransferToChuck((LatheComponents)targetCompType);
            }

            #endregion Public Methods
        } // End of class
    } // End of V31 namespace
} // End of MeldeRix.Streaming.Model.History
