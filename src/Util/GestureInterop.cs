/*
 * Declares the native pointer input and interaction context calls and structures that turn window
 * pointer messages into recognized gestures. A pointer message's wParam yields the pointer id,
 * which is then used to read that pointer's frames from user32. The frames go to an interaction
 * context from ninput.dll, which must first be created, then configured, and then given the
 * pointer ids. Recognized interactions come back through the registered callback as
 * InteractionContextOutput values. Every structure is marshalled by field position, so its layout
 * must match the native one.
 */
using System;
using System.Runtime.InteropServices;

namespace MeldeRix.Util
{
    /// <summary>
    /// Windows pointer input (user32, Windows 8 and later) and interaction context (ninput.dll)
    /// declarations used by <see cref="GestureHandler"/> and <see cref="GestureInteractionContext"/>.
    /// The HRESULT results of the interaction context functions are returned as int.
    /// </summary>
    public static class GestureInterop
    {
        /// <summary>
        /// The three message ids are consecutive; each of these messages carries the pointer id in
        /// its wParam.
        /// </summary>
        public const int WM_POINTERUPDATE = 0x0245;
        public const int WM_POINTERDOWN = 0x0246;
        public const int WM_POINTERUP = 0x0247;

        /// <summary>
        /// The pointer id is the low word of the message's wParam (GET_POINTERID_WPARAM).
        /// </summary>
        public static uint GetPointerIdFromWParam(int wParam)
        {
            // The mask keeps only the low 16 bits, so the result is always 0 to 65535, even for a
            // negative wParam. For example, 0x00030005 gives id 5.
            return (uint)(wParam & 0xFFFF);
        }

        /// <summary>
        /// Sequential layout keeps X and Y in declared order, as two 4-byte ints.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Point
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// POINTER_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PointerInfo
        {
            /// <summary>
            /// GetPointerInfo fills this structure by position. Reordering fields or changing a
            /// field's width shifts every later field. The two IntPtr fields make the structure's
            /// size differ between 32-bit and 64-bit processes.
            /// </summary>
            public uint PointerType;
            public uint PointerId;
            public uint FrameId;
            public uint PointerFlags;
            public IntPtr SourceDevice;
            public IntPtr HwndTarget;
            public Point PtPixelLocation;
            public Point PtHimetricLocation;
            public Point PtPixelLocationRaw;
            public Point PtHimetricLocationRaw;
            public uint Time;
            public uint HistoryCount;
            public int InputData;
            public uint KeyStates;
            public ulong PerformanceCount;
            public int ButtonChangeType;
        }

        /// <summary>
        /// INTERACTION_CONTEXT_PROPERTY.
        /// </summary>
        public enum InteractionContextProperty : uint
        {
            MeasurementUnits = 0x00000001,
            InteractionUiFeedback = 0x00000002,
            FilterPointers = 0x00000003,
        }

        /// <summary>
        /// INTERACTION_ID.
        /// </summary>
        public enum InteractionId : uint
        {
            None = 0x00000000,
            Manipulation = 0x00000001,
            Tap = 0x00000002,
            SecondaryTap = 0x00000003,
            Hold = 0x00000004,
            Drag = 0x00000005,
            CrossSlide = 0x00000006,
        }

        /// <summary>
        /// INTERACTION_CONFIGURATION_FLAGS. The meaning of a bit depends on the interaction it is
        /// set for, so several names share a value.
        /// </summary>
        [Flags]
        public enum InteractionConfigurationFlags : uint
        {
            /// <summary>
            /// The names share bit values, so a value's meaning depends on the InteractionId it is
            /// paired with. For example, 3 is Tap|TapDouble for taps but
            /// Manipulation|ManipulationTranslationX for manipulations. ToString on such a value
            /// may print any of the names that share the bit.
            /// </summary>
            None = 0x00000000,
            Manipulation = 0x00000001,
            ManipulationTranslationX = 0x00000002,
            ManipulationTranslationY = 0x00000004,
            ManipulationRotation = 0x00000008,
            ManipulationScaling = 0x00000010,
            ManipulationTranslationInertia = 0x00000020,
            ManipulationRotationInertia = 0x00000040,
            ManipulationScalingInertia = 0x00000080,
            ManipulationRailsX = 0x00000100,
            ManipulationRailsY = 0x00000200,
            ManipulationExact = 0x00000400,
            ManipulationMultipleFingerPanning = 0x00000800,
            Tap = 0x00000001,
            TapDouble = 0x00000002,
            SecondaryTap = 0x00000001,
            Hold = 0x00000001,
            HoldMouse = 0x00000002,
            Drag = 0x00000001,
            CrossSlide = 0x00000001,
        }

        /// <summary>
        /// INTERACTION_FLAGS.
        /// </summary>
        [Flags]
        public enum InteractionFlags : uint
        {
            /// <summary>
            /// The bits combine in one output, so test them with HasFlag. For example, 3 carries
            /// both Begin and End.
            /// </summary>
            None = 0x00000000,
            Begin = 0x00000001,
            End = 0x00000002,
            Cancel = 0x00000004,
            Inertia = 0x00000008,
        }

        /// <summary>
        /// INTERACTION_CONTEXT_CONFIGURATION.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct InteractionContextConfiguration
        {
            /// <summary>
            /// Each entry enables bits for a single interaction, and Enable is read against this
            /// InteractionId.
            /// </summary>
            public InteractionId InteractionId;
            public InteractionConfigurationFlags Enable;
        }

        /// <summary>
        /// MANIPULATION_TRANSFORM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ManipulationTransform
        {
            public float TranslationX;
            public float TranslationY;
            public float Scale;
            public float Expansion;
            public float Rotation;
        }

        /// <summary>
        /// MANIPULATION_VELOCITY.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ManipulationVelocity
        {
            public float VelocityX;
            public float VelocityY;
            public float VelocityExpansion;
            public float VelocityAngular;
        }

        /// <summary>
        /// INTERACTION_ARGUMENTS_MANIPULATION.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ManipulationArguments
        {
            /// <summary>
            /// Delta and Cumulative have the same five-float layout, followed by the velocity
            /// floats and RailsState.
            /// </summary>
            public ManipulationTransform Delta;
            public ManipulationTransform Cumulative;
            public ManipulationVelocity Velocity;
            public uint RailsState;
        }

        /// <summary>
        /// INTERACTION_CONTEXT_OUTPUT. The arguments are a union: Manipulation is filled for
        /// manipulations, TapCount for taps and CrossSlideFlags for cross slides.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct InteractionContextOutput
        {
            /// <summary>
            /// The header fields take 4 bytes each, at offsets 0 to 16, and the arguments start at
            /// 20. Manipulation, TapCount and CrossSlideFlags overlap at that offset, so only the
            /// field matching InteractionId is meaningful. Reading TapCount from a manipulation
            /// output returns the raw bits of Delta.TranslationX.
            /// </summary>
            [FieldOffset(0)] public InteractionId InteractionId;
            [FieldOffset(4)] public InteractionFlags InteractionFlags;
            [FieldOffset(8)] public uint InputType;
            [FieldOffset(12)] public float X;
            [FieldOffset(16)] public float Y;
            [FieldOffset(20)] public ManipulationArguments Manipulation;
            [FieldOffset(20)] public uint TapCount;
            [FieldOffset(20)] public uint CrossSlideFlags;
        }

        /// <summary>
        /// INTERACTION_CONTEXT_OUTPUT_CALLBACK.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void InteractionCallbackDelegate(IntPtr clientData, ref InteractionContextOutput output);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the failure code after a false
        /// return.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetPointerInfo(uint pointerId, ref PointerInfo pointerInfo);

        /// <summary>
        /// Called with a null buffer, only the entry and pointer counts are returned.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetPointerFrameInfoHistory(uint pointerId, ref int entriesCount, ref int pointerCount,
            [In, Out] PointerInfo[] pointerInfo);

        /// <summary>
        /// The ninput functions return an HRESULT as int, where a negative value means failure. The
        /// context handle is written through ref and has to be released with
        /// DestroyInteractionContext.
        /// </summary>
        [DllImport("ninput.dll")]
        public static extern int CreateInteractionContext(ref IntPtr interactionContext);

        [DllImport("ninput.dll")]
        public static extern int DestroyInteractionContext(IntPtr interactionContext);

        /// <summary>
        /// The marshalled delegate stays valid only while managed code keeps a reference to it. It
        /// must outlive the context's use of the callback, or the callback would reach a collected
        /// delegate.
        /// </summary>
        [DllImport("ninput.dll")]
        public static extern int RegisterOutputCallbackInteractionContext(IntPtr interactionContext,
            InteractionCallbackDelegate outputCallback, IntPtr clientData);

        [DllImport("ninput.dll")]
        public static extern int SetPropertyInteractionContext(IntPtr interactionContext,
            InteractionContextProperty contextProperty, uint value);

        /// <summary>
        /// configurationCount says how many entries of the array are read.
        /// </summary>
        [DllImport("ninput.dll")]
        public static extern int SetInteractionConfigurationInteractionContext(IntPtr interactionContext,
            int configurationCount, [In] InteractionContextConfiguration[] configuration);

        /// <summary>
        /// Only pointers added here are taken into account for the frames processed afterwards.
        /// RemovePointerInteractionContext takes the same id once the pointer is gone.
        /// </summary>
        [DllImport("ninput.dll")]
        public static extern int AddPointerInteractionContext(IntPtr interactionContext, uint pointerId);

        [DllImport("ninput.dll")]
        public static extern int RemovePointerInteractionContext(IntPtr interactionContext, uint pointerId);

        /// <summary>
        /// The counts and the array are those obtained from GetPointerFrameInfoHistory for the same
        /// pointer. Calling it synchronously raises the context's output callback.
        /// </summary>
        [DllImport("ninput.dll")]
        public static extern int ProcessPointerFramesInteractionContext(IntPtr interactionContext,
            int entriesCount, int pointerCount, [In] PointerInfo[] pointerInfo);
    }
}
