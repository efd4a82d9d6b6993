using MeldeRix.Simulations;
using MeldeRix.Util;

namespace MeldeRix
{
	public partial class VerifyMoveFrameCalculator
	{
		/// <summary>
		/// Settings for a simulation's operations, which are held as the general operation list
		/// but must be verify operations.
		/// </summary>
		public class AdapterToVerifyOperations : CalculatorSettings
		{
			public AdapterToVerifyOperations(IOperationList<IOperation<IMove>, IMove> operationList, IExceptionHandler exceptionHandler, INativeVerifyMoveFunctions nativeVerifyMoveFunctions, bool newThreadingApi)
				: base((IOperationList<VerifyOperation, VerifyMove>)operationList, exceptionHandler, nativeVerifyMoveFunctions, newThreadingApi)
			{
			}
		}
	}
}
