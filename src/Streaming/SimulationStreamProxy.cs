using MeldeRix.Streaming.Model;

namespace MeldeRix.Streaming
{
	/// <summary>
	/// A simple stub class that extends the <see cref="SimulationStreamContainer"/> allowing you to wrap 
	/// an object in the <see cref="ISimulationStream"/> interface.
	/// </summary>
	public class SimulationStreamProxy : SimulationStreamContainer
	{
		/// <summary>
		/// Creates a new instance of <see cref="SimulationStreamProxy"/>.
		/// </summary>
		/// <param name="proxy">The proxy object to delegate all calls to.</param>
		public SimulationStreamProxy(ISimulationStream proxy)
		{
			// The wrapped object is the only handler until more are added. Disposing the proxy
			// disposes it too if it implements IDisposable.
			AddOperationHandler(proxy);
		}
	}
}
