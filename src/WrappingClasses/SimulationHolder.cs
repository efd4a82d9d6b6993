/*
 * Enums that are the types of IEngineInterpolator's InterpolationMode and
 * RotationAxesInterpolationMethod properties.
 */
using MeldeRix.CNCSim;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using MeldeRix.Util.Profiling;

namespace MeldeRix.WrappingClasses
{
	public enum InterpolationMode
	{
		MachineCoords,
		TCP,
		Cylindrical,
		Polar,
	}

	public enum RotationAxesInterpolation
	{
		JointAxes,
		Orientation,
	}
}
