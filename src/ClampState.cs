/*
 * The two clamp states, with Engaged as the default zero value.
 */
namespace MeldeRix {
    public enum ClampState { Engaged = 0, Disengaged = 1 }
}
