/*
 * Collects redraw requests from any number of registered notifiers into its own RedrawRequired
 * event, so listeners subscribe once; a notifier's event and a direct TriggerRedrawRequired call
 * both raise it with this broadcaster as sender.
 */
using System;

namespace MeldeRix.Graphics
{
    public class RedrawRequiredBroadcaster : IRedrawRequiredBroadcaster, IRedrawRequiredNotifier
    {
        /// <inheritdoc />
        public event EventHandler RedrawRequired;

        /// <inheritdoc />
        public void Register(IRedrawRequiredNotifier renderer)
        {
            renderer.RedrawRequired += Renderer_RedrawRequired;
        }

        /// <inheritdoc />
        public void Unregister(IRedrawRequiredNotifier renderer)
        {
            renderer.RedrawRequired -= Renderer_RedrawRequired;
        }

        /// <inheritdoc />
        public void TriggerRedrawRequired()
        {
            // With no subscribers the null-conditional call does nothing.
            this.RedrawRequired?.Invoke(this, EventArgs.Empty);
        }

        private void Renderer_RedrawRequired(object sender, EventArgs e)
        {
            this.TriggerRedrawRequired();
        }
    }
}
