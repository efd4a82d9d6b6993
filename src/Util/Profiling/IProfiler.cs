/*
 * Profiler contract: disposable named scopes, a reset, a text report and per-name milliseconds.
 */
using System;

namespace MeldeRix.Util.Profiling
{
	public interface IProfiler
	{
        IDisposable EnterScope(string name);
		void Reset();
		string GetReport();
		double GetMiliseconds(string name);
	}
}
