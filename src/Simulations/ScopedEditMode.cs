/*
 * Pushes an edit mode on a simulation at construction and pops it on explicit disposal, so a using
 * block keeps each push and pop paired.
 */
using System;

using MeldeRix;
using MeldeRix.Simulations.Verification;

namespace MeldeRix.Simulations
{
  class ScopedEditMode : IDisposable
  {
    public ScopedEditMode( MachineSimulation simulation )
    {
      this.simulation = simulation;
      simulation.PushEditMode();
    }

    ~ScopedEditMode() {Dispose(false);}

    void Dispose( bool disposing )
    {
      if ( disposed )
        return;

      // The finalizer path does not pop.
      if (disposing) 
      {
        simulation.PopEditMode();
      }

      disposed = true;
    }

    public void Dispose() 
    {
      Dispose( true );
      GC.SuppressFinalize( this ); 
    }

    bool disposed = false;
    readonly MachineSimulation simulation;
  }
}
