/*
 * Ignores the start view and returns a one-element list holding only the target view, with no
 * intermediate views.
 */
using System.Collections.Generic;
using MeldeRix.Util;

namespace MeldeRix.Graphics.CameraAnimation
{
    public class DefaultComplexInterpolator:  IComplexCameraViewInterpolator
    {
        public List<CameraView> Interpolate(CameraView from, CameraView to)
        {
            return new List<CameraView> { to };
        }

    }
}
