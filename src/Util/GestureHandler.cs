/*
 * Routes Windows pointer messages to every registered GestureInteractionContext. On pointer down,
 * the pointer id is added to each context and its frame history is fed to them. Updates feed the
 * history again. On pointer up, the history is fed once more before the id is removed from each
 * context. Other messages return false for the caller to handle, and the three pointer messages
 * return true even when pointer info can't be read.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace MeldeRix.Util
{
    /// <summary>
    /// Handles windows messages for current active <see cref="GestureInteractionContext"/> instances.
    /// </summary>
    public class GestureHandler
    {
        /// <summary>
        /// Gets the last pointer count.
        /// </summary>
        public int LastPointerCount
        {
            // Set by ProcessPointerFrames from the last successful history query; it keeps its old
            // value when a query fails.
            get; private set;
        }

        /// <summary>
        /// The interaction contexts
        /// </summary>
        private readonly List<GestureInteractionContext> interactionContexts = new List<GestureInteractionContext>();

        /// <summary>
        /// Adds the interaction context.
        /// </summary>
        /// <param name="context">The context.</param>
        public void AddInteractionContext(GestureInteractionContext context)
        {
            // No duplicate check, so a context added twice receives every pointer and frame twice.
            interactionContexts.Add(context);
        }

        /// <summary>
        /// Removes the interaction context.
        /// </summary>
        /// <param name="context">The context.</param>
        public bool RemoveInteractionContext(GestureInteractionContext context)
        {
            return interactionContexts.Remove(context);
        }

        /// <summary>
        /// Clears the interaction contexts.
        /// </summary>
        public void ClearInteractionContexts()
        {
            interactionContexts.Clear();
        }


        /// <summary>
        /// Handles the message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>true if the message has been handled.</returns>
        public bool HandleMessage(ref Message message)
        {
            if(!(message.Msg == GestureInterop.WM_POINTERDOWN 
                || message.Msg == GestureInterop.WM_POINTERUPDATE 
                || message.Msg == GestureInterop.WM_POINTERUP))
            {
                return false;
            }

            bool ret = false;

            var pointerInfo = new GestureInterop.PointerInfo();
            switch (message.Msg)
            {
                case GestureInterop.WM_POINTERDOWN:
                    {
                        // The pointer is registered only when GetPointerInfo succeeds for the id
                        // taken from WParam.
                        if (GestureInterop.GetPointerInfo(GestureInterop.GetPointerIdFromWParam((int) message.WParam), ref pointerInfo))
                        {
                            uint pointerId = GestureInterop.GetPointerIdFromWParam((int) message.WParam);
                            // Each context learns the pointer before its first frames are
                            // processed; on pointer up, removal comes after the last frames, so
                            // every frame reaches contexts that know the pointer.
                            interactionContexts.ForEach(gic => GestureInterop.AddPointerInteractionContext(gic.InteractionContext, pointerId));
                            ProcessPointerFrames((int) message.WParam, pointerInfo, 0);
                        }
                    }
                    ret = true;
                    break;

                case GestureInterop.WM_POINTERUPDATE:
                    if (GestureInterop.GetPointerInfo(GestureInterop.GetPointerIdFromWParam((int) message.WParam), ref pointerInfo))
                    {
                        ProcessPointerFrames((int) message.WParam, pointerInfo, 0);
                    }
                    ret = true;
                    break;

                case GestureInterop.WM_POINTERUP:
                    if (GestureInterop.GetPointerInfo(GestureInterop.GetPointerIdFromWParam((int) message.WParam), ref pointerInfo))
                    {
                        ProcessPointerFrames((int) message.WParam, pointerInfo, 0);
                        uint pointerId = GestureInterop.GetPointerIdFromWParam((int) message.WParam);
                        interactionContexts.ForEach(gic => GestureInterop.RemovePointerInteractionContext(gic.InteractionContext, pointerId));
                    }
                    ret = true;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Two-call pattern: the first call with a null buffer reports entry and pointer counts,
        /// the second fills an array of entries*pointers items, e.g. 3 entries by 2 pointers gives
        /// 6; if either call fails, no context gets frames.
        /// </summary>
        private void ProcessPointerFrames(int wParam, GestureInterop.PointerInfo pointerInfo, int index)
        {
            uint pointerId = GestureInterop.GetPointerIdFromWParam(wParam);

            int entriesCount = 0;
            int pointerCount = 0;
            bool hasFrameHistory = GestureInterop.GetPointerFrameInfoHistory(pointerId, ref entriesCount, ref pointerCount, null);

            if (hasFrameHistory)
            {
                this.LastPointerCount = pointerCount;
                GestureInterop.PointerInfo[] pointerInfos = new GestureInterop.PointerInfo[entriesCount*pointerCount];
                hasFrameHistory = GestureInterop.GetPointerFrameInfoHistory(pointerId, ref entriesCount, ref pointerCount, pointerInfos);

                if (hasFrameHistory)
                {
                    // Every context receives the same filled array and counts.
                    interactionContexts.ForEach(gic => GestureInterop.ProcessPointerFramesInteractionContext(gic.InteractionContext, entriesCount, pointerCount, pointerInfos));
                }
            }
        }
    }
}
