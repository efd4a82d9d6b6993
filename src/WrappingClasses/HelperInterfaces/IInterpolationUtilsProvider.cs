/*
 * Contracts for stepping a simulated machine between axis positions: the provider builds, from one
 * Simulator, either an engine interpolator or a kinematic helper. The interpolator expands a start
 * and an end point into a list of axis-value arrays, and the helper reports each step of a move to
 * an IInterpolationStepHandler.
 */
using MeldeRix.CNCSim;
using MeldeRix.Simulations;
using System;
using System.Collections.Generic;

namespace MeldeRix.WrappingClasses.HelperInterfaces
{
	public interface IEngineInterpolator : IDisposable
	{
		List<AxisValuePair[]> GetTCPInterpolatedAxesValues(AxisValuePair[] startPoint, AxisValuePair[] endPoint, double factor);
		InterpolationMode InterpolationMode { get; set; }
		RotationAxesInterpolation RotationAxesInterpolationMethod { get; set; }
		bool XYZInTCPCoordinates { get; set; }
		float ToolLengthOffset { get; set; }

		void SetKinematic(TranslationAxisNode xAxis, TranslationAxisNode yAxis, TranslationAxisNode zAxis, RotationAxis firstRotAx, RotationAxis secondRotAx);
		SetAxesResult SetAxes(AxisValuePair[] endPoint);
	}

	public interface IInterpolationStepHandler
	{
		void OnInterpolationStep(int stepIdx, int numSteps);
	}

	public interface IInterpolationUtilsProvider
	{
		/// <summary>
		/// The two Create overloads differ only by the tolerance argument, so passing it selects
		/// the interpolator and leaving it out selects the kinematic helper.
		/// </summary>
		IEngineInterpolator Create(Simulator simulator, double comparisonTolerance);
		IKinematicInterpolationHelper Create(Simulator simulaotr);
	}

	public interface IKinematicInterpolationHelper
	{
		void MoveToPosition(AxisValuePair[] axesValues, IInterpolationStepHandler handler);
		Dictionary<AxisNode, float> GetAxisValues();
	}
}
