/*
 * Supplies the commands the camera animator folds into a target view: each takes the scene
 * bounding box and the view so far and returns the resulting view. The simple commands zoom to a
 * screen rectangle, fit the box, or replace the view outright, and one wrapper runs another
 * command and then fits. CameraModeCommand maps a mode value to a fixed zoom, pan, rotation or
 * preset viewing direction, and preset directions are passed through a world coordinate matrix
 * before being applied.
 */
using System;
using System.Drawing;
using OpenTK;
using MeldeRix.Util;

namespace MeldeRix.Graphics.CameraAnimation
{
    public class ZoomToWindowCommand : ICameraAnimatorCommand
    {
        private Rectangle zoomToRectangle;
        public ZoomToWindowCommand(Rectangle zoomToRectangle)
        {
            this.zoomToRectangle = zoomToRectangle;
        }
        public CameraView UpdateView(BoundingBoxf bbox, CameraView view)
        {
            return view.ZoomToWindow(zoomToRectangle);
        }
    }

    public class FitToScreenCommand : ICameraAnimatorCommand
    {
        public CameraView UpdateView(BoundingBoxf bbox, CameraView view)
        {
            return view.FitToScreen(bbox);
        }
    }

    public class SetCameraViewCommand : ICameraAnimatorCommand
    {
        private readonly CameraView cameraView;
        public SetCameraViewCommand(CameraView cameraView)
        {
            this.cameraView = cameraView;
        }
        public CameraView UpdateView(BoundingBoxf bbox, CameraView view)
        {
            // Ignores both arguments, so in a batch any commands before this one have no effect on
            // the result.
            return cameraView;
        }
    }

    public class FitToScreenAfterwardsCommand : ICameraAnimatorCommand
    {
        private readonly ICameraAnimatorCommand command;
        public FitToScreenAfterwardsCommand(ICameraAnimatorCommand command)
        {
            this.command = command;
        }
        public CameraView UpdateView(BoundingBoxf bbox, CameraView view)
        {
            // The wrapped command runs first, and the fit uses the same bounding box on its
            // result.
            view = command.UpdateView(bbox, view);
            return view.FitToScreen(bbox);
        }
    }

    public class CameraModeCommand : ICameraAnimatorCommand
    {
        public CameraModeCommand(CameraMode mode)
        {
            Mode = mode;
        }

        /// <summary>
        /// Read by ApplyNewView to carry preset directions into the working coordinate system; only
        /// the View* presets other than ViewFit use it.
        /// </summary>
        public Matrix4 wcsMatrix { get; set; }

        public CameraMode Mode { private set; get; }

        public CameraView UpdateView(BoundingBoxf bbox, CameraView CurrentView)
        {
            switch (Mode)
            {
                case CameraMode.ZoomIn:
                    // The zoom factors are reciprocals (0.8 × 1.25 = 1), so the in and out steps
                    // are symmetric in size.
                    float factorIn = 0.8f;
                    return CurrentView.Zoom(factorIn);
                case CameraMode.ZoomOut:
                    float factorOut = 1.25f;
                    return CurrentView.Zoom(factorOut);
                case CameraMode.PaneUp:
                    {
                        // Pan steps are two units along the view's local axes, with positive Y up
                        // and positive X right.
                        Vector2f paneVectorU = new Vector2f(0f, 2f);
                        return CurrentView.PaneLocal(paneVectorU);
                    }
                case CameraMode.PaneDown:
                    {
                        Vector2f paneVectorD = new Vector2f(0f, -2f);
                        return CurrentView.PaneLocal(paneVectorD);
                    }
                case CameraMode.PaneLeft:
                    {
                        Vector2f paneVectorT = new Vector2f(-2f, 0f);
                        return CurrentView.PaneLocal(paneVectorT);
                    }
                case CameraMode.PaneRight:
                    {
                        Vector2f paneVectorT = new Vector2f(2f, 0f);
                        return CurrentView.PaneLocal(paneVectorT);
                    }
                case CameraMode.RotateCenterUp:
                    // Rotations turn by two units about the world center; up and down change the
                    // first angle argument, left and right the second.
                    return CurrentView.Rotate(CameraView.WorldCenter, -2f, 0f, 0f);
                case CameraMode.RotateCenterDown:
                    return CurrentView.Rotate(CameraView.WorldCenter, +2f, 0f, 0f);
                case CameraMode.RotateCenterLeft:
                    return CurrentView.Rotate(CameraView.WorldCenter, 0f, -2f, 0f);
                case CameraMode.RotateCenterRight:
                    return CurrentView.Rotate(CameraView.WorldCenter, 0f, +2f, 0f);
                case CameraMode.ViewFront:
                // The plain and AndFit cases share one body and differ only in the fit flag passed
                // on.
                case CameraMode.ViewFrontAndFit:
                    {
                        Vectorf front_direction = new Vectorf(0, -1, 0);
                        Vectorf front_up_direction = new Vectorf(0, 0, 1);
                        return ApplyNewView(CurrentView, bbox, front_direction, front_up_direction, Mode == CameraMode.ViewFrontAndFit);
                    }
                case CameraMode.ViewBack:
                case CameraMode.ViewBackAndFit:
                    {
                        Vectorf back_direction = new Vectorf(0, 1, 0);
                        Vectorf back_up_direction = new Vectorf(0, 0, 1);
                        return ApplyNewView(CurrentView, bbox, back_direction, back_up_direction, Mode == CameraMode.ViewBackAndFit);
                    }
                case CameraMode.ViewTop:
                case CameraMode.ViewTopAndFit:
                    {
                        Vectorf top_direction = new Vectorf(0, 0, 1);
                        Vectorf top_up_direction = new Vectorf(0, 1, 0);
                        return ApplyNewView(CurrentView, bbox, top_direction, top_up_direction, Mode == CameraMode.ViewTopAndFit);
                    }
                case CameraMode.ViewBottom:
                case CameraMode.ViewBottomAndFit:
                    {
                        Vectorf bottom_direction = new Vectorf(0, 0, -1);
                        Vectorf bottom_up_direction = new Vectorf(0, -1, 0);
                        return ApplyNewView(CurrentView, bbox, bottom_direction, bottom_up_direction, Mode == CameraMode.ViewBottomAndFit);
                    }
                case CameraMode.ViewLeft:
                case CameraMode.ViewLeftAndFit:
                    {
                        Vectorf left_direction = new Vectorf(-1, 0, 0);
                        Vectorf left_up_direction = new Vectorf(0, 0, 1);
                        return ApplyNewView(CurrentView, bbox, left_direction, left_up_direction, Mode == CameraMode.ViewLeftAndFit);
                    }
                case CameraMode.ViewRight:
                case CameraMode.ViewRightAndFit:
                    {
                        Vectorf right_direction = new Vectorf(1, 0, 0);
                        Vectorf right_up_direction = new Vectorf(0, 0, 1);
                        return ApplyNewView(CurrentView, bbox, right_direction, right_up_direction,Mode == CameraMode.ViewRightAndFit);
                    }
                case CameraMode.ViewIso:
                case CameraMode.ViewIsoAndFit:
                    {
                        // The iso up vector is perpendicular to its direction: (1,-1,1)·(-1,1,2) =
                        // -1 - 1 + 2 = 0.
                        Vectorf iso_direction = new Vectorf(1, -1, 1);
                        Vectorf iso_up_direction = new Vectorf(-1, 1, 2);
                        return ApplyNewView(CurrentView, bbox, iso_direction, iso_up_direction, Mode == CameraMode.ViewIsoAndFit);
                    }
                // This preset and ViewTri have no AndFit variant, so they never fit.
                case CameraMode.ViewIsoReverse:
                    {
                        Vectorf iso_direction = new Vectorf(-1, -1, 1);
                        Vectorf iso_up_direction = new Vectorf(1, 1, 2);
                        return ApplyNewView(CurrentView, bbox, iso_direction, iso_up_direction, false);
                    }
                case CameraMode.ViewTri:
                    {
                        Vectorf tri_direction = new Vectorf(1.5f, -4f, 3f);
                        Vectorf tri_up_direction = new Vectorf(-0.75f, 2f, 3f);
                        return ApplyNewView(CurrentView, bbox, tri_direction, tri_up_direction, false);
                    }

                case CameraMode.ViewFit:
                    return CurrentView.FitToScreen(bbox);
                default:
                    // Any mode without a case, including enum values added later, throws.
                    throw new NotImplementedException(Enum.GetName(typeof(CameraMode), this.Mode) + " is not yet implemented");
            }
        }

        /// <summary>
        /// Directions enter as w = 0 vectors, so the matrix's translation row has no effect and
        /// only its rotation and scale apply.
        /// </summary>
        private CameraView ApplyNewView(CameraView CurrentView, BoundingBoxf bbox, Vectorf viewDirection, Vectorf upDir, bool fitToScreen)
        {
            var t1 = new Vector4(viewDirection.X, viewDirection.Y, viewDirection.Z, 0);
            var t2 = new Vector4(upDir.X, upDir.Y, upDir.Z, 0);
            t1 = Vector4.Transform(t1, wcsMatrix);
            t2 = Vector4.Transform(t2, wcsMatrix);
            viewDirection = new Vectorf(t1.X, t1.Y, t1.Z);
            upDir = new Vectorf(t2.X, t2.Y, t2.Z);

            // The view is reoriented first and fitted afterwards, so the fit sees the new
            // direction.
            var cameraView = CurrentView.SetViewDirUp(viewDirection, upDir);
            if (fitToScreen)
            {
                cameraView = cameraView.FitToScreen(bbox);
            }
            return cameraView;
        }
    }
}
