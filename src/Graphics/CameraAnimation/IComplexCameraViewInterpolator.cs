/*
 * Produces the list of camera views to step through between two views.
 */
using System.Collections.Generic;
using MeldeRix.Util;

namespace MeldeRix.Graphics.CameraAnimation
{
    public interface IComplexCameraViewInterpolator
    {
        List<CameraView> Interpolate(CameraView from, CameraView to);
    }
}
