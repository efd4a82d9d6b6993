/*
 * Wraps a one-shot leave action: LeaveExpensiveArea or Dispose runs DoLeaveExpensiveArea at most
 * once, and finalization never runs it.
 */
using System;

namespace MeldeRix
{
	public abstract class ExpensiveAreaLeaveNotifier : IDisposable
	{
		bool disposed;
		bool areaLeft;

		protected abstract void DoLeaveExpensiveArea();

		public ExpensiveAreaLeaveNotifier() { }

		~ExpensiveAreaLeaveNotifier()
		{
			Dispose(false);
		}

		protected void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					LeaveExpensiveArea();
				}

				disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void LeaveExpensiveArea()
		{
			if (!areaLeft)
			{
				// The flag is set after the call, so if it throws, a later call tries again.
				DoLeaveExpensiveArea();
				areaLeft = true;
			}
		}
	}
}
