/*
 * Base class that raises quality-draw status and progress events. Its protected constructor means
 * only subclasses can be created. Each Fire method builds fresh event args and invokes the
 * handlers only if any are subscribed.
 */
using System;

namespace MeldeRix
{
    public class SimStreamRefineNotifier
    {
        protected SimStreamRefineNotifier()
        {
        }

        public event EventHandler<QualityDrawEventArgs> QualityDrawUpdate;

        public event EventHandler<QualityDrawProgressEventArgs> QualityDrawProgressUpdate;

        public void FireQualityDrawUpdate(bool manual, QualityDrawEventArgs.DrawStatus status)
        {
            QualityDrawUpdate?.Invoke(this, new QualityDrawEventArgs(manual, status));
        }

        public void FireQualityDrawProgressUpdate(bool manual, float progress)
        {
            QualityDrawProgressUpdate?.Invoke(this, new QualityDrawProgressEventArgs(manual, progress));
        }
    }
}
