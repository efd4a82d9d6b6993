/*
 * Disables every rotation axis spindle in a simulator's machine definition for the object's
 * lifetime and restores each saved state on explicit disposal.
 */
using System;
using System.Collections.Generic;

using MeldeRix.CNCSim;

namespace MeldeRix.Simulations
{
  class ScopedDisableSpindles : IDisposable
  {
    public ScopedDisableSpindles( Simulator simulator ) 
    {
      this.simulator = simulator;      
      
      spindleStates = new List<Pair<RotationAxisNode, SpindleState>>();
      // Each spindle's state is saved before it is disabled, so restoring brings back the earlier
      // value and not Disabled.
      simulator.MachineDefinition.DoForEachBelow<RotationAxisNode>( SubtreeSearchType.DepthFirst, x =>
      {
        spindleStates.Add ( new Pair<RotationAxisNode, SpindleState>( x, x.SpindleState ) );
        simulator.SetSpindleState( x, SpindleState.Disabled, false );
      } );
    }

    ~ ScopedDisableSpindles() { Dispose( false );}

    void Dispose( bool disposing )
    {
      if ( this.disposed )
        return;

      if ( disposing )
      {
        // Restoring walks the tree again and searches the saved list for each node.
        simulator.MachineDefinition.DoForEachBelow<RotationAxisNode>( SubtreeSearchType.DepthFirst, x =>
        {
          foreach ( var state in spindleStates )
          {
            if ( state.First == x )
            {
              simulator.SetSpindleState( x, state.Second, false );
              // spindle just shouldn't be disabled so just return causing an early exit.
              return ; 
            } 
          }
          // Reached when a node has no saved state, such as an axis added after construction.
          throw new InvalidOperationException();
        } );  
      }

      disposed = true;
    }

    public void Dispose()
    {
      Dispose( true );
      GC.SuppressFinalize( this );
    }

    bool disposed = false;
    readonly Simulator simulator;
    readonly List<Pair<RotationAxisNode, SpindleState>> spindleStates; 

  }
}
