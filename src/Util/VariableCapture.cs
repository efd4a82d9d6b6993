/*
 * Wraps an action and its arguments into a parameterless Action, with overloads for one to five
 * arguments.
 */
using System;

namespace MeldeRix.Util
{
    public static class VariableCapture
    {
        public static Action Capture<T1>(Action<T1> action, T1 p1)
        {
            // The arguments are bound when Capture is called, so later changes to the caller's
            // variables do not reach the call, while reference-type arguments still point to the
            // same objects.
            return () => action(p1);
        }

        public static Action Capture<T1, T2>(Action<T1, T2> action, T1 p1, T2 p2)
        {
            return () => action(p1, p2);
        }

        public static Action Capture<T1, T2, T3>(Action<T1, T2, T3> action, T1 p1, T2 p2, T3 p3)
        {
            return () => action(p1, p2, p3);
        }

        public static Action Capture<T1, T2, T3, T4>(Action<T1, T2, T3, T4> action, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            return () => action(p1, p2, p3, p4);
        }

        public static Action Capture<T1, T2, T3, T4, T5>(Action<T1, T2, T3, T4, T5> action, T1 p1, T2 p2, T3 p3, T4 p4, T5 p5)
        {
            return () => action(p1, p2, p3, p4, p5);
        }
    }
}
