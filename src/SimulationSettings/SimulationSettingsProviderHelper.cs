using System.Runtime.CompilerServices;
using MeldeRix.Util;

namespace MeldeRix.SimulationSettings
{
	/// <summary>
	/// Settings are built and read from XML in millimetres, the unit their defaults and the
	/// tolerance comments are given in. The helper remembers the unit it converted each settings
	/// object to; one it has not converted yet is taken to be in millimetres.
	/// </summary>
	public class SimulationSettingsProviderHelper : ISimulationSettingsProviderHelper
	{
		private const float MillimetresPerInch = 25.4f;

		private readonly ConditionalWeakTable<SimulationSettings, object> units = new ConditionalWeakTable<SimulationSettings, object>();

		public SimulationSettings CreateDefaults(Unit unit)
		{
			var settings = new SimulationSettings();
			UpdateUnits(settings, unit);
			return settings;
		}

		/// <summary>
		/// Converts the lengths: tolerances, the interpolation segment length, the tool vector
		/// length and the axis values of the stop and bookmark conditions. Widths in pixels, alphas
		/// and precisions stay.
		/// </summary>
		public void UpdateUnits(SimulationSettings settings, Unit unit)
		{
			Unit current = units.TryGetValue(settings, out object stored) ? (Unit)stored : Unit.mm;
			units.Remove(settings);
			units.Add(settings, unit);
			if (current == unit)
			{
				return;
			}

			float f = unit == Unit.INCH ? 1.0f / MillimetresPerInch : MillimetresPerInch;

			TolerancesSet tolerances = settings.Tolerances;
			tolerances.CollisionTolerance = tolerances.CollisionTolerance * f;
			tolerances.ProximityAlertTolerance = tolerances.ProximityAlertTolerance * f;
			tolerances.CuttingTolerance = tolerances.CuttingTolerance * f;
			tolerances.HolderCollisionTolerance = tolerances.HolderCollisionTolerance * f;
			tolerances.CollisionCheckerToolProfileTolerance *= f;
			tolerances.CollisionCheckerHolderToolProfileTolerance *= f;
			tolerances.ToolMeshProfileTolerance *= f;
			tolerances.InitialStockToleranceReadOnly *= f;
			tolerances.LatheCutOffTolerance *= f;
			tolerances.ArcInterpolationTolerance *= f;

			settings.InterpolationSettings.MaxSegmentLength = settings.InterpolationSettings.MaxSegmentLength * f;
			settings.RenderingSettings.ToolVectorLength = settings.RenderingSettings.ToolVectorLength * f;

			foreach (SimulationConditionsType conditions in new[] { settings.StopConditions, settings.AutoBookmarkConditions })
			{
				conditions.ChangeXValue = conditions.ChangeXValue * f;
				conditions.ChangeYValue = conditions.ChangeYValue * f;
				conditions.ChangeZValue = conditions.ChangeZValue * f;
			}
		}
	}
}
