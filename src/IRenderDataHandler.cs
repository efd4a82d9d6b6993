/*
 * A disposable consumer of render data passed as three floats.
 */
using System;

namespace MeldeRix {
    public interface IRenderDataHandler : IDisposable {
        void HandleRenderData(float arg1, float arg2, float arg3);
    }
}
