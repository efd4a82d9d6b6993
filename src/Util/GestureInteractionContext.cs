using System;

namespace MeldeRix.Util
{
    /// <summary>
    /// Provides a class to manage using a interaction context.
    /// An interaction context is used to process the stream of pointer input messages from an input device, and translate them into gesture and manipulations events, which
    /// are sent back as output. By providing configurations, you can filter wich of the pointer inputs should be applied.
    /// </summary>
    public class GestureInteractionContext : IDisposable
    {
        public event EventHandler<GestureEventArgs> OnGesture;

        private IntPtr interactionContext = IntPtr.Zero;

        /// <summary>
        /// Gets the interaction context.
        /// </summary>
        /// <value>
        /// The interaction context.
        /// </value>
        internal IntPtr InteractionContext
        {
            get
            {
                return interactionContext;
            }
        }

        /// <summary>
        /// Held in a field so the garbage collector does not collect the delegate while native code
        /// holds its callback pointer.
        /// </summary>
        private readonly GestureInterop.InteractionCallbackDelegate myDelegate;


        /// <summary>
        /// Initializes a new instance of the <see cref="GestureInteractionContext" /> class.
        /// </summary>
        public GestureInteractionContext()
        {
            myDelegate = MyCallback;
            GestureInterop.CreateInteractionContext(ref interactionContext);
            GestureInterop.SetPropertyInteractionContext(interactionContext, GestureInterop.InteractionContextProperty.FilterPointers, 1);
            GestureInterop.RegisterOutputCallbackInteractionContext(interactionContext, myDelegate, IntPtr.Zero);
        }

        /// <summary>
        /// Sets the configuration.
        /// </summary>
        /// <param name="configurations">The configurations.</param>
        public void SetConfiguration(System.Collections.Generic.List<GestureInterop.InteractionContextConfiguration> configurations)
        {
            // The list is copied to an array, and its Count is passed as the length.
            GestureInterop.SetInteractionConfigurationInteractionContext(interactionContext, configurations.Count, configurations.ToArray());
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="GestureInteractionContext" /> class.
        /// </summary>
        ~GestureInteractionContext()
        {
            // The KeepAlive below keeps the delegate reachable until after the native context is
            // destroyed.
            GestureInterop.DestroyInteractionContext(interactionContext);
            interactionContext = IntPtr.Zero;
            GC.KeepAlive(myDelegate);
        }

        private bool isDisposed;

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
            }
        }

        /// <summary>
        /// Internal callback
        /// </summary>
        /// <param name="clientData">The client data.</param>
        /// <param name="output">The output.</param>
        private void MyCallback(IntPtr clientData, ref GestureInterop.InteractionContextOutput output)
        {
            // Without subscribers the output is dropped.
            if(OnGesture != null )
            {
                OnGesture.Invoke(this, new GestureEventArgs { Output = output } );
            }
        }
    }

    public class GestureEventArgs : EventArgs
    {
        public GestureInterop.InteractionContextOutput Output
        {
            get;
            set;
        }
    }
}
