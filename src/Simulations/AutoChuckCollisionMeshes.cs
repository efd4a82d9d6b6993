/*
 * Registers box-shaped collision meshes with a verifier for the lathe fixtures that take part in
 * one move, and removes them again when disposed. The constructor filters the fixtures of the
 * kinematics, swaps each kept fixture for a box around its bounding box, places it relative to the
 * stock, and records the key the verifier returns. Explicit disposal removes every recorded key
 * from that verifier.
 */
using MeldeRix;
using MeldeRix.Simulations;
using MeldeRix.Simulations.Verification;

using System;
using System.Collections.Generic;

namespace MeldeRix.Simulations
{
  internal class AutoChuckCollisionMeshes : IDisposable
  {
    public AutoChuckCollisionMeshes( DataProvider data, WelrivikVerification verifier, VerifyMove move, LatheComponents stockComp )
    {
      this.verifier = verifier;
      this.CollisionMeshes = new Dictionary<int, LatheComponents >();
      foreach ( LatheComponents collisionMesh in data.Kinematics.Fixtures.Keys )
      {
        // A chuck or its jaws is skipped when the clamp on that side is not engaged; the center
        // point, steady rest, tailstock and unknown components are always skipped.
        if ( ( ( collisionMesh == LatheComponents.LeftChuck || collisionMesh == LatheComponents.LeftChuckJaws ) && ! move.IsLeftClampEngaged )
            || ( ( collisionMesh == LatheComponents.RightChuck || collisionMesh == LatheComponents.RightChuckJaws ) && ! move.IsRightClampEngaged ) ||
            ( collisionMesh == LatheComponents.CenterPoint || collisionMesh == LatheComponents.Steadyrest ||  collisionMesh == LatheComponents.Tailstock) ||
          ( collisionMesh == LatheComponents.Unknown ) )
          continue;
        Meshf fixturef = data.Kinematics.Fixtures[ collisionMesh ];
        // The collision shape is the fixture's bounding box, not its own mesh.
        Meshf mesh = FixtureMeshCreator.CreateBox( fixturef.BoundingBox, fixturef.Units );

        TransformationMatrixManaged matrix = move.MachinePosition[ collisionMesh ];
        // Multiplying by the inverse of the stock's position gives the fixture's pose in the
        // stock's frame rather than the machine's.
        Frame transform = new Frame ( ( TransformationMatrix ) ( move.MachinePosition[ stockComp ].Inverted() * matrix ) );

        int key = verifier.AddCollisionMesh( mesh, verifier.Precision, transform );
        // Maps the verifier's key back to the fixture; a repeated key would overwrite the earlier
        // entry.
        CollisionMeshes[ key ] = collisionMesh;
      }
    }

    ~AutoChuckCollisionMeshes() { Dispose( false );}

    void Dispose( bool disposing )
    {
      if ( this.disposed )
        return;

      // Only an explicit Dispose removes meshes; the finalizer path leaves the verifier untouched.
      if ( disposing )
      {
        foreach ( int key in CollisionMeshes.Keys )
          verifier.RemoveCollisionMesh( key );
      }

      disposed = true;
    }

    public void Dispose()
    {
      Dispose( true );
      GC.SuppressFinalize( this );
    }

    bool disposed = false;
    public Dictionary<int, LatheComponents> CollisionMeshes;
    public WelrivikVerification verifier;
  }
}
