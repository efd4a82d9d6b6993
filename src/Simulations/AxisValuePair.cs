/*
 * Immutable pairing of an integer axis id with a float value.
 */
namespace MeldeRix.Simulations
{
    public readonly struct AxisValuePair
    {
        public readonly int Id;
        public readonly float Value;

        public AxisValuePair(int id, float value)
        {
            this.Id = id;
            this.Value = value;
        }
    }
}
