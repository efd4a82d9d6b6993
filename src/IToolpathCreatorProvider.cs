using MeldeRix.Streaming.Model;

namespace MeldeRix {
    /// <summary>
    /// Provides toolpath creators for verify, wire, machine and IOF use.
    /// </summary>
    public interface IToolpathCreatorProvider {
        /// <summary>Acquires a creator that supports moves with a transform to the verify work pieces.</summary>
        /// <returns>A ToolpathCreator.</returns>
        IToolpathCreator GetVerifyTPCreator ();
        /// <summary>
        /// Acquires the wire variant of the verify creator.
        /// </summary>
        IToolpathCreator GetVerifyWireTPCreator ();
        /// <summary>Acquires a creator for the machine kinematic (we need a TPCreator for each tool)</summary>
        /// <returns>A ToolpathCreator.</returns>
        IToolpathCreator GetMachineTPCreator (ToolStockPair key);
        /// <summary>
        /// Returns the creator for the given arm or turret and stock pair.
        /// </summary>
        IToolpathCreator GetIOFTPCreator (ArmOrTurretStockPair key);
    }
}
