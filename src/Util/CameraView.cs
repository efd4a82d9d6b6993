/*
 * Holds a set of independent helpers: an orthographic camera description for OpenGL views, a
 * fixed-size ring buffer, a resolver that flattens cloning mappings over a machine tree, and small
 * exception, logging, threading and disposal utilities. CameraView's public operations, apart from
 * UpdateSize, are written to return a modified clone, or the unchanged instance when the input is
 * rejected, so calls can be chained as ZoomToPosition and SpaceMouseInput do. ExceptionHandler's
 * unhandled-exception path writes into the static DebugWin event, which forwards text to whatever
 * subscribers are attached. The other types share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Drawing;
using System.Linq;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.MachineTree;
using OpenTK;

namespace MeldeRix.Util
{
    #region CameraView: Storage of the OpenGL rendering parameters (for fitting etc.)

    /// <summary>
    /// Stores eye, center and up vector plus orthographic bounds and near/far values for an OpenGL
    /// view of Width x Height pixels. IsOrtho is constant true, so every ortho branch below always
    /// runs.
    /// </summary>
    public class CameraView
    {
        #region MEMBERS
        /// <summary>
        /// Rotate and RotateAround multiply their degree inputs by this before calling
        /// RotateAroundVec.
        /// </summary>
        private const double MW_D2R = 0.017453292519943295; // DEGREE_2_RADIANT
        /// <summary>
        /// Zoom rejects any result whose Left, Right, Top or Bottom exceeds this magnitude.
        /// </summary>
        private const float MaxOrthoExtent = 1e+6f;
        /// <summary>
        /// Zoom rejects any result whose width or height falls below this.
        /// </summary>
        private const float MinOrthoSize = 1e-6f;
        /// <summary>
        /// WorldCenter hands out this one shared instance.
        /// </summary>
        private static readonly Vectorf worldCenter = new Vectorf(0, 0, 0);
        
        /// <summary>
        /// Ortho bounds in view-local units; RefreshOrtho sets them symmetric around zero, so Left
        /// = -Right and Bottom = -Top after fitting.
        /// </summary>
        public float Left { get; private set; }
        public float Right { get; private set; }
        public float Top { get; private set; }
        public float Bottom { get; private set; }
        public Vectorf CameraCenter { get; internal set; }
        public Vectorf CameraEye { get; internal set; }
        public Vectorf CameraUpDir { get; internal set; }
        public float Far { get; private set; }
        public float Near { get; private set; }
        public int Height { get; private set; }
        public int Width { get; private set; }
        public bool IsOrtho { get { return true; } }
        #endregion

        #region CONSTRUCTION
        /// <summary>
        /// Writes into this instance directly through the same static helpers the public fitting
        /// methods use on clones.
        /// </summary>
        public CameraView()
        {
			CameraCenter = new Vectorf();
            CameraEye = new Vectorf(26, -140, 1);
            CameraUpDir = new Vectorf(0, 0, 1);
            // Width and Height must be set before RefreshOrtho below, which reads them for the
            // aspect ratio.
            Width = 100;
            Height = 80;
            BoundingBoxf bbox = new BoundingBoxf(new Vectorf(-10, -10, -10), new Vectorf(410, 110, 20));
            UpdateFarNearPlane(this, bbox);
            RefreshOrtho(this, bbox);
        }

        /// <summary>
        /// MemberwiseClone copies the fields one level deep; the operations below then assign fresh
        /// vectors to the copy's properties.
        /// </summary>
        public CameraView Clone() 
        {
            return (CameraView) this.MemberwiseClone();
        }
        #endregion

        #region FITTING VIEW
        /// <summary>
        /// The ortho step runs first on the clone; if the box has an infinite, NaN or near-zero
        /// diagonal the unchanged instance is returned. Near and far are not recomputed here;
        /// UpdateFarNearPlane does that.
        /// </summary>
        public CameraView FitToScreen(BoundingBoxf bbox)
        {
            CameraView copy = this.Clone();

            if (!RefreshOrtho(copy, bbox))
            {
                return this;
            }

            Vectorf normViewDir = (CameraEye - CameraCenter);
            normViewDir.Normalize();
            normViewDir.MultiplyThis(bbox.Diagonal);
            normViewDir.AddThis(CameraCenter);
            // Adding this shift turns old center + unit direction * Diagonal into new center +
            // unit direction * Diagonal, so the view direction is kept and the eye sits at
            // distance Diagonal from the box center.
            Vectorf centerTrans = bbox.Center - CameraCenter;
            copy.CameraCenter = bbox.Center;
            copy.CameraEye = normViewDir + centerTrans;

            return copy;
        }

        /// <summary>
        /// Returns a clone with near/far derived from the box, or this instance if the box is
        /// degenerate.
        /// </summary>
        public CameraView UpdateFarNearPlane(BoundingBoxf bbox)
        {
            CameraView copy = this.Clone();

            if (!UpdateFarNearPlane(copy, bbox))
            {
                return this;
            }

            return copy;
        }

        /// <summary>
        /// Sets Near and Far symmetric around zero from a length derived from the box, then widens
        /// them with EnlargeFarNearToCameraEye. Returns false without touching view when Diagonal
        /// is infinite, NaN or below 1e-8 in magnitude.
        /// </summary>
        private static bool UpdateFarNearPlane(CameraView view, BoundingBoxf bbox)
        {
            float overAllSize = bbox.Diagonal;

            if (float.IsInfinity(overAllSize) || Single.IsNaN(overAllSize) || Math.Abs(overAllSize) < 1e-8)
            {
                return false; // wrong geometries -- fit failed
            }

            // Length of Center - 2 * DiagonalVector; for a box centered at the origin this is
            // twice the length of DiagonalVector.
            float distanceBoundCenterToFarthestCorner = (-2.0f * bbox.DiagonalVector + bbox.Center).Length;
            view.Near = -distanceBoundCenterToFarthestCorner;
            view.Far = distanceBoundCenterToFarthestCorner;
            view.EnlargeFarNearToCameraEye();
            return true;
        }

        /// <summary>
        /// Only widens: Near becomes at most minus twice CameraEye.Length and Far at least twice
        /// it, measured from the world origin rather than from the center.
        /// </summary>
        private void EnlargeFarNearToCameraEye()
        {
            // enlarge camera, zoom out
            Near = Math.Min(Near, (-CameraEye.Length) * 2);
            Far = Math.Max(Far, (CameraEye.Length) * 2);
        }

        /// <summary>
        /// Returns a clone with bounds fitted to the box, or this instance if the box is
        /// degenerate.
        /// </summary>
        public CameraView RefreshOrtho(BoundingBoxf bbox)
        {
            CameraView copy = this.Clone();

            if (!RefreshOrtho(copy, bbox))
            {
                return this;
            }

            return copy;
        }

        /// <summary>
        /// Shorter side of the bounds equals bbox.Diagonal and the longer side is stretched by the
        /// viewport aspect. Example: Diagonal 10 in a 100 x 80 view gives right = 10 * 100 / 80 =
        /// 12.5, so Left/Right = -6.25/6.25 and Bottom/Top = -5/5. Square views take the else
        /// branch with both sides equal to the diagonal. Degenerate diagonals return false and
        /// leave view unchanged.
        /// </summary>
        private static bool RefreshOrtho(CameraView view, BoundingBoxf bbox)
        {
            float overAllSize = bbox.Diagonal;
            if (float.IsInfinity(overAllSize) || Single.IsNaN(overAllSize) || Math.Abs(overAllSize) < 1e-8)
            {
                return false; // wrong geometries -- fit failed
            }

            if (view.IsOrtho)
            {
                float right;
                float top;
                if (view.Width > view.Height)
                {
                    right = overAllSize * view.Width / view.Height;
                    top = overAllSize;
                }
                else
                {
                    right = overAllSize;
                    top = overAllSize * view.Height / view.Width;
                }

                view.Left = -right / 2;
                view.Right = right / 2;
                view.Bottom = -top / 2;
                view.Top = top / 2;
            }
            return true;
        }
        #endregion

        #region CAMERA VIEW MANIPULATIONS (ROTATE, ZOOM, ...)
        #region PANNING
        /// <summary>
        /// Panning in focus plane (Screen Space)
        /// </summary>
        public CameraView PaneGlobal(Vector2f from, Vector2f to)
        {
            // Only the drag difference is converted, so absolute positions cancel out. Because
            // VectorScreenToLocal scales Y by (Bottom - Top), dragging down yields a negative
            // local Y.
            return PaneLocal(VectorScreenToLocal(to - from));
        }

        /// <summary>
        /// Panning in focus plane (Local Space)
        /// </summary>
        public CameraView PaneLocal(Vector2f delta)
        {
            Vectorf eye = CameraEye;
            Vectorf camCenter = CameraCenter;
            Vectorf upDir = new Vectorf(CameraUpDir);

            // Horizontal axis from the up vector and the eye offset; it and up are normalized, so
            // the world shift equals the length of delta when up is perpendicular to the view
            // direction.
            Vectorf horVector = Vectorf.CrossProduct(upDir, eye - camCenter);
            horVector.Normalize();
            upDir.Normalize();
            // Both components are negated, so the camera moves opposite to delta.
            Vectorf transVector = horVector * (-delta.X);
            transVector += (-delta.Y) * upDir;

            CameraView copy = this.Clone();
            // Eye and center move by the same vector, so view direction and distance are
            // unchanged.
            copy.CameraEye = eye + transVector;
            copy.CameraCenter = camCenter + transVector;

            return copy;
        }
        #endregion

        #region ROTATING
        public CameraView RotateCameraUpDir(float angleRad)
        {
            // Rolls the camera by turning only the up vector about ViewDirection; eye and center
            // stay put. The angle is in radians and follows RotateAroundVec's sign rule, so a
            // positive value turns up clockwise as seen from the eye looking at the center.
            Vectorf camUpDir = new Vectorf(CameraUpDir);
            Vectorf rotated = this.RotateAroundVec(camUpDir, ViewDirection, angleRad);
            CameraView copy = this.Clone();
            copy.CameraUpDir = rotated;
            return copy;
        }

        /// <summary>
        /// Rotating (using Euler angles [grad]), mouse rotation
        /// </summary>
        public CameraView Rotate(Vectorf rotCenter, float deltaXAngle, float deltaYAngle, float deltaZAngle)
        {
            // Hands the three degree angles to the private Rotate as one vector.
            return this.Rotate(rotCenter, new Vectorf(deltaXAngle, deltaYAngle, deltaZAngle));
        }
        #endregion

        #region ZOOMING
        #region ZOOM BY VIEW SIZE
        /// <summary>
        /// Set the Left/Right clipping planes (Ortho)
        /// </summary>
        public CameraView SetVirtualWidth(float virtualWidth)
        {
            // Factor is new width over current width. Example: bounds -6.25..6.25 (width 12.5) and
            // virtualWidth 25 give factor 2, doubling all four bounds through Zoom.
            float factor = virtualWidth / (Right - Left);
            return this.Zoom(factor);
        }

        /// <summary>
        /// Set the Top/Bottom clipping planes (Ortho)
        /// </summary>
        public CameraView SetVirtualHeight(float virtualHeight)
        {
            // Top - Bottom is positive for a normally fitted view, so the factor is the ratio of
            // the new height to the current one. Zoom ignores factors <= 0.
            float factor = virtualHeight / (Top - Bottom);
            return this.Zoom(factor);
        }

        public float GetVirtualHeight()
        {
            // Absolute values, so these report sizes even if a bound pair is inverted.
            return Math.Abs(Bottom - Top);
        }

        public float GetVirtualWidth()
        {
            return Math.Abs(Right - Left);
        }
        #endregion

        /// <summary>
        /// Set Look-At points / up directions
        /// </summary>
        public CameraView SetEyeCenterUp(Vectorf eye, Vectorf ctr, Vectorf up)
        {
            // Bounds, near and far keep their old values even if the eye moves; UpdateFarNearPlane
            // recomputes near and far.
            CameraView copy = this.Clone();
            copy.CameraEye = eye;
            copy.CameraCenter = ctr;
            copy.CameraUpDir = up;

            return copy; // no update necessary yet
        }

        /// <summary>
        /// Zoom using factor relative to global center
        /// </summary>
        public CameraView Zoom(float factor)
        {
            // Factors below 1 shrink the visible area and above 1 enlarge it, scaling all four
            // bounds about local zero.
            if (factor <= 0)
            {
                return this;
            }

            CameraView copy = this.Clone();
            Vectorf normDir = CameraEye - CameraCenter;
            normDir.Normalize();
            // The eye is placed at distance factor from the center, not at the old distance times
            // factor.
            copy.CameraEye = CameraCenter + normDir * factor;

            if (IsOrtho)
            {
                // Ortho-graphic Projection
                copy.Left = factor * Left;
                copy.Top = factor * Top;
                copy.Right = factor * Right;
                copy.Bottom = factor * Bottom;

                #region ZOOM VALIDITY CHECK:
                // If either check fails the whole zoom is dropped and this is returned, eye
                // included. Example: Left -6.25 with factor 2e5 gives -1.25e6, which exceeds
                // MaxOrthoExtent.
                if (Math.Abs(copy.Left) > MaxOrthoExtent || Math.Abs(copy.Right) > MaxOrthoExtent || Math.Abs(copy.Top) > MaxOrthoExtent ||
                    Math.Abs(copy.Bottom) > MaxOrthoExtent)
                {
                    return this; // bigger than allow max boundings
                }
                if (copy.Right - copy.Left < MinOrthoSize || copy.Top - copy.Bottom < MinOrthoSize)
                {
                    return this; // smaller than allow min boundings
                }
                #endregion
            }

            return copy;
        }

        /// <summary>
        /// Zoom in or out
        /// </summary>
        /// <param name="factor">Zoom factor</param>
        /// <param name="mousePosition">Position, mouse cursor was at, when the scroll</param>
        /// <returns>The updated Camera View</returns>
        public CameraView ZoomToPosition(float factor, Vector2f mousePosition)
        {
            // Keeps the point under the cursor fixed: pan it to the view center at the old scale,
            // zoom, then pan back by the same pixel offset at the new scale. Example: 100 x 80
            // view, bounds 200 units wide (2 units per pixel), cursor (70, 40): offset (20, 0) px,
            // first pan 40 units, after factor 0.5 (1 unit per pixel) the pan back is 20 units, a
            // net shift of 20. If Zoom rejects the factor, both pans use one scale and cancel.
            Vector2f zoomPosition = mousePosition - this.GlobalCenter;
            CameraView movedView = this.PaneLocal(-VectorScreenToLocal(zoomPosition)).Zoom(factor);
            return movedView.PaneLocal(movedView.VectorScreenToLocal(zoomPosition));
        }
        #endregion


        /// <summary>
        /// Multiply the matrix to the camera values.
        /// </summary>
        /// <param name="transformationMatrix">The tranformation matrix to multiply with camera values.</param>        
        public CameraView MultiplyMatrix(ref Matrix4 transformationMatrix)
        {
            // Center and eye are points (w = 1) and receive the matrix translation; the up vector
            // is a direction (w = 0) and only gets the linear part. The resulting w is discarded
            // without division.
            CameraView copy = this.Clone();

            OpenTK.Vector4 c = new OpenTK.Vector4(CameraCenter.X, CameraCenter.Y, CameraCenter.Z, 1);
            OpenTK.Vector4 e = new OpenTK.Vector4(CameraEye.X, CameraEye.Y, CameraEye.Z, 1);
            OpenTK.Vector4 up = new OpenTK.Vector4(CameraUpDir.X, CameraUpDir.Y, CameraUpDir.Z, 0);

            c = Vector4.Transform(c, transformationMatrix);
            e = Vector4.Transform(e, transformationMatrix);
            up = Vector4.Transform(up, transformationMatrix);

            copy.CameraCenter = new Vectorf(c.X, c.Y, c.Z);
            copy.CameraEye = new Vectorf(e.X, e.Y, e.Z);
            copy.CameraUpDir = new Vectorf(up.X, up.Y, up.Z);

            return copy;
        }
        #endregion

        #region HELPERS

        /// <summary>
        /// Converts a position in local space to world space coordinates.
        /// </summary>
        private Vector2f PositionLocalToWorld(Vector2f pos)
        {
            // Inverse of PositionScreenToLocal: maps an ortho coordinate back to pixels. Example:
            // Left -6.25, Right 6.25, Width 100 maps x = 0 to pixel 50.
            return new Vector2f((pos.X - this.Left) / ((this.Right - this.Left) / this.Width), (pos.Y - this.Top) / ((this.Bottom - this.Top) / this.Height));
        }

        private Vector2f PositionScreenToLocal(Vector2f pos)
        {
            // Pixel row 0 maps to Top and row Height to Bottom, so screen Y grows downward.
            // Example: Height 80, Top 5, Bottom -5 maps row 40 to 0.
            return new Vector2f(pos.X * ((this.Right - this.Left) / this.Width) + this.Left, pos.Y * ((this.Bottom - this.Top) / this.Height) + this.Top);
        }

        private Vector2f VectorScreenToLocal(Vector2f pos)
        {
            // Same scaling without the offset, for displacements; a Y step of +1 pixel becomes
            // (Bottom - Top) / Height, negative for a fitted view.
            return new Vector2f(pos.X * ((this.Right - this.Left) / this.Width), pos.Y * ((this.Bottom - this.Top) / this.Height));
        }

        private Vector2f VectorLocalToScreen(Vector2f pos)
        {
            // Inverse of VectorScreenToLocal, turning an ortho displacement into pixels.
            return new Vector2f(pos.X / ((this.Right - this.Left) / this.Width), pos.Y / ((this.Bottom - this.Top) / this.Height));
        }

        /// <summary>
        /// ROTATION AROUND ANY AXIS
        ///  2D-Transposition: (x', y') = (xcosa - ysina,  xsina + ycosa)
        ///  3D-Transposition: (x', y', z') = (x*(d^2+ca*p)+y*(don(1-ca)s+e*sa)+z*(don(1-ca)s-e*sa),
        ///                                    x*(don(1-ca)d-e*sa)+y*(e^2+ca*q)+z*(eon(1-ca)+d*sa),
        ///                                    x*(don(1-ca)e+e*sa)+y*(eon(1-ca)d-don*sa)+z*(o^2+ca*(1-o^2)))
        /// </summary>
        /// <param name="p">point that is retated</param>
        /// <param name="d">rotation vector / direction</param>
        private Vectorf RotateAroundVec(Vectorf p, Vectorf d, double a)
        {
            // Angle a is in radians; cosine and sine are computed once and passed on.
            float ca = (float)Math.Cos(a);
            float sa = (float)Math.Sin(a);
            return RotateAroundVec(p, d, ca, sa);
        }

        private Vectorf RotateAroundVec(Vectorf p, Vectorf d, float ca, float sa)
        {
            // Axis-angle rotation about an axis through the origin, with the sine terms carrying
            // the opposite sign of the right-hand-rule matrix, so positive angles turn clockwise
            // when viewed from the tip of d toward the origin. Example: d = (0,0,1), p = (1,0,0),
            // 90 degrees: ca = 0, sa = 1 gives (0,-1,0). d is normalized first, so only its
            // direction matters; callers subtract their pivot beforehand.
            d = d.Normalized();
            float x = d.X;
            float y = d.Y;
            float z = d.Z;
            float x1 = p.X * (x * x + ca * (1 - x * x)) + p.Y * (x * (1 - ca) * y + z * sa) + p.Z * (x * (1 - ca) * z - y * sa);
            float y1 = p.X * (x * (1 - ca) * y - z * sa) + p.Y * (y * y + ca * (1 - y * y)) + p.Z * (y * (1 - ca) * z + x * sa);
            float z1 = p.X * (x * (1 - ca) * z + y * sa) + p.Y * (y * (1 - ca) * z - x * sa) + p.Z * (z * z + ca * (1 - z * z));
            return new Vectorf(x1, y1, z1);
        }
        #endregion

        #region GETTERS
        private Vector2f GlobalCenter
        {
            // Viewport center in pixels, e.g. (50, 40) for a 100 x 80 view.
            get { return new Vector2f(this.Width * 0.5f, this.Height * 0.5f); }
        }

        private Vector2f LocalCenter
        {
            // Center of the ortho bounds; zero while they are symmetric.
            get { return new Vector2f((this.Right + this.Left) * 0.5f, (this.Top + this.Bottom) * 0.5f); }
        }

        public static Vectorf WorldCenter
        {
            get { return worldCenter; }
        }

        private float Aspect
        {
            // The cast forces float division; an integer quotient would drop the fraction.
            get { return (float)Width / Height; }
        }
        #endregion

        #region SETTERS

        public CameraView SetViewDirUp(Vectorf viewDirection, Vectorf newUp)
        {
            // Keeps the center and the current eye distance and puts the eye along the given
            // direction from the center; near, far and bounds are unchanged.
            Vectorf center = this.CameraCenter;
            Vectorf eye = this.CameraEye;

            viewDirection.Normalize();
            newUp.Normalize();

            float length = ~(eye - center);

            CameraView copy = this.Clone();
            copy.CameraEye = center + length * viewDirection;
            copy.CameraUpDir = newUp;
            return copy;
        }

        /// <summary>
        /// Update parameters for moving and zooming simultaneously
        /// </summary>
        internal CameraView Interpolate(CameraView nextView, float factor)
        {
            // Linear blend of every numeric parameter: factor 0 yields this view's values, 1
            // yields nextView's. Example: Top 5 toward 10 at factor 0.2 gives 6. Width and Height
            // come from this view only.
            CameraView copy = this.Clone();
            // interpolating done for borders in size of Width and Height of Camera eye
            copy.Top += factor * (nextView.Top - Top);
            copy.Bottom += factor * (nextView.Bottom - Bottom);
            copy.Left += factor * (nextView.Left - Left);
            copy.Right += factor * (nextView.Right - Right);
            copy.Far += factor * (nextView.Far - Far);
            copy.Near += factor * (nextView.Near - Near);
            copy.CameraCenter += factor * (nextView.CameraCenter - CameraCenter);
            copy.CameraEye += factor * (nextView.CameraEye - CameraEye);
            copy.CameraUpDir += factor * (nextView.CameraUpDir - CameraUpDir);
            return copy;
        }

        /// <summary>
        /// Points from center to eye, the reverse of the looking direction, and keeps its length.
        /// </summary>
        public Vectorf ViewDirection { get { return CameraEye - CameraCenter; } }

        public void UpdateSize(int newWidth, int newHeight)
        {
            // Mutates this instance in place. Top and Bottom are scaled by factorY / factorX while
            // Left and Right stay, so units per pixel stay matched horizontally and vertically.
            // Example: 100 x 80 with bounds 12.5 x 10 resized to 200 x 80 gives factorX 2, factorY
            // 1, Top/Bottom halved: 12.5/200 = 5/80 = 0.0625. Width and Height are replaced last
            // because the factors read the old values.
            float factorX = ((float)newWidth / Width);
            float factorY = ((float)newHeight / Height);

            // update Top/Bottom to keep scene size while varying Width/Height
            float factor = 1.0f / factorY;
            Vectorf normViewDir = this.CameraEye - this.CameraCenter;
            normViewDir.Normalize();
            // The eye is set at distance 1/factorY, i.e. old height over new height, from the
            // center.
            this.CameraEye = this.CameraCenter + normViewDir * factor;
            if (this.IsOrtho)
            {
                Top = (factorY / factorX) * Top;
                Bottom = (factorY / factorX) * Bottom;
            }

            Width = newWidth;
            Height = newHeight;
        }

        public override string ToString()
        {
            return string.Format("F: {0}, N: {1}, E: {2}, C: {3}, U: {4}", Far, Near, CameraEye, CameraCenter, CameraUpDir)
                + Environment.NewLine
                + "VD: " + ViewDirection + ", CP: " + (ViewDirection * CameraUpDir)
                + Environment.NewLine
                + "L: " + Left + ", R: " + Right + ", T: " + Top + ", B: " + Bottom;
        }
        #endregion

        #region 3DxWare / SpaceMouse
        /// <summary>
        /// Change the view for the Camera using the SpaceMouse inputs.
        /// </summary>
        /// <param name="trans">Translation.</param>
        /// <param name="rot">Rotation</param>
        internal CameraView SpaceMouseInput(Vectorf rotCenter, Vectorf trans, Vectorf rot)
        {
            // Translation is applied first, then rotation on the translated view; each step
            // returns its input unchanged for a zero vector.
            return this.ViewerTranslate(trans)
                .ViewerRotate(rotCenter, rot);
        }

        private CameraView ViewerTranslate(Vectorf translation)
        {
            if (~translation == 0)
            {
                return this;
            }

            CameraView copy = this.Clone();

            Vectorf camera = CameraEye;
            Vectorf center = CameraCenter;
            Vectorf upVector = CameraUpDir;

            Vectorf viewDir = camera - center;
            Vectorf camHorVector = upVector % viewDir;

            // translation.Z widens or narrows the bounds by 1/2500 of their span per unit on each
            // side. Example: width 12.5 and Z = 100 move Left by -0.5 and Right by +0.5.
            float xRange = Right - Left;
            float yRange = Top - Bottom;
            float f = 2500f;
            xRange = xRange / f;
            yRange = yRange / f;

            Vector2f from = new Vector2f(Left, Bottom);
            Vector2f to = new Vector2f(Right, Top);
            // Pan scale t is taken from the bounds before the Z change above is applied to the
            // copy.
            double t = ~(to - from) / f;

            if (IsOrtho)
            {
                copy.Left -= xRange * translation.Z;
                copy.Right += xRange * translation.Z;
                copy.Bottom -= yRange * translation.Z;
                copy.Top += yRange * translation.Z;
            }

            Vectorf horDir = camHorVector / ~camHorVector;
            upVector /= ~upVector;
            viewDir /= ~viewDir;
            // Like PaneLocal, X and Y move eye and center opposite to the input along the
            // horizontal and up axes, scaled by t; Z has already been spent on the bounds.
            translation = horDir * (-translation.X) + upVector * (-translation.Y);
            translation *= (float)t;
            copy.CameraEye += translation;
            copy.CameraCenter += translation;
            return copy;
        }

        private CameraView ViewerRotate(Vectorf rotCenter, Vectorf rotation)
        {
            // Device angles are scaled down by 5 and Z flipped before the degree-based Rotate.
            rotation /= 5.0f;
            rotation.Z = -rotation.Z;
            return Rotate(rotCenter, rotation);
        }

        /// <summary>
        /// Rotate the view around the camera's x-, y- and z-axis.
        /// </summary>
        /// <param name="rotCenter">Camera's center.</param>
        /// <param name="rotation">Euler rotation angles for x, y and z.</param>
        private CameraView Rotate(Vectorf rotCenter, Vectorf rotation)
        {
            if (~rotation == 0) // empty length
            {
                return this;
            }

            // Returns this for a zero angle vector; otherwise the rotated copy also gets near/far
            // widened to fit the new eye.
            CameraView copy = this.Clone();
            // collect old parameters
            Vectorf camCenter = new Vectorf(CameraCenter);
            Vectorf camEye = new Vectorf(CameraEye);
            Vectorf camUp = new Vectorf(CameraUpDir);

            // collect new parameters
            Vectorf newCamCenter = new Vectorf(camCenter);
            Vectorf newCamEye = new Vectorf(camEye);
            Vectorf newUpDir = new Vectorf(camUp);

            // All three axes come from the camera before rotation: X turns about the axis built
            // from up and the eye offset, Y about up, Z about the eye offset. They are not updated
            // between steps, and the X, Y, Z order matters because rotations do not commute.
            Vectorf normalCam = camUp;
            Vectorf horizontal = (camEye - camCenter);
            Vectorf rot2Vec = normalCam % horizontal;

            // Eye becomes an offset from the current center and center an offset from rotCenter,
            // so the center orbits rotCenter while the eye keeps its pose relative to the rotated
            // center.
            newCamEye -= camCenter;
            newCamCenter -= rotCenter;

            // rotation around rot2Vec
            newCamEye = RotateAroundVec(newCamEye, rot2Vec, (float)MW_D2R * rotation.X);
            newCamEye = RotateAroundVec(newCamEye, normalCam, (float)MW_D2R * rotation.Y);
            newCamEye = RotateAroundVec(newCamEye, horizontal, (float)MW_D2R * rotation.Z);
            newCamCenter = RotateAroundVec(newCamCenter, rot2Vec, (float)MW_D2R * rotation.X);
            newCamCenter = RotateAroundVec(newCamCenter, normalCam, (float)MW_D2R * rotation.Y);
            newCamCenter = RotateAroundVec(newCamCenter, horizontal, (float)MW_D2R * rotation.Z);
            // Up is a direction, so it is rotated with no pivot.
            newUpDir = RotateAroundVec(newUpDir, rot2Vec, (float)MW_D2R * rotation.X);
            newUpDir = RotateAroundVec(newUpDir, normalCam, (float)MW_D2R * rotation.Y);
            newUpDir = RotateAroundVec(newUpDir, horizontal, (float)MW_D2R * rotation.Z);

            //update parameters
            newCamCenter += rotCenter;
            // The rotated eye offset is re-attached to the new center.
            newCamEye += newCamCenter;
            copy.CameraCenter = newCamCenter;
            copy.CameraEye = newCamEye;
            copy.CameraUpDir = newUpDir;
            copy.EnlargeFarNearToCameraEye();
            return copy;
        }

        #endregion
        #region Zoom to rectangle
        /// <summary>
        /// Zooms so that a given rectangle is fully in the view and the remainded of the view keeps aspect ratio.
        /// </summary>
        public CameraView ZoomToWindow(Rectangle rectangle)
        {
            // Defaults to fitting the rectangle's longer side.
            return ZoomToWindow(rectangle, ZoomToRectOptions.KeepLongestSide);
        }

        public CameraView ZoomToWindow(Rectangle rectangle, ZoomToRectOptions options)
        {
            return ZoomToWindow(new RectangleF(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height), options);
        }

        public CameraView ZoomToWindow(RectangleF rectangle)
        {
            return ZoomToWindow(rectangle, ZoomToRectOptions.KeepLongestSide);
        }

        public CameraView ZoomToWindow(RectangleF rectangle, ZoomToRectOptions options)
        {
            // Pans the rectangle center to the view center at the current scale, then zooms by the
            // ratio of the chosen rectangle side to the matching viewport side in pixels. Example:
            // 100 x 80 view and a 50 x 20 rectangle with KeepLongestSide take the width branch
            // with factor 0.5.
            Vector2f center = new Vector2f(rectangle.X + 0.5f * rectangle.Width, rectangle.Y + 0.5f * rectangle.Height);
            CameraView cvNew = PaneLocal(-VectorScreenToLocal(center - GlobalCenter));

            // The when guards split KeepLongestSide into complementary cases, so it always matches
            // one branch; a square rectangle uses the height branch. Only values outside the enum
            // reach default.
            switch(options)
            {
                case ZoomToRectOptions.KeepWidth:
                case ZoomToRectOptions.KeepLongestSide when rectangle.Width > rectangle.Height:
                {
                    // A zero side returns this, discarding the pan as well.
                    if (rectangle.Width == 0)
                    {
                        return this;
                    }

                    float factorX = rectangle.Width / cvNew.Width;
                    return cvNew.Zoom(factorX);
                }
                case ZoomToRectOptions.KeepHeight:
                case ZoomToRectOptions.KeepLongestSide when rectangle.Width <= rectangle.Height:
                {
                    if (rectangle.Height == 0)
                    {
                        return this;
                    }

                    float factorY = rectangle.Height / cvNew.Height;
                    return cvNew.Zoom(factorY);
                }
                default:
                    throw new ArgumentException("options");
            }
        }

        public enum ZoomToRectOptions
        {
            /// <summary>
            /// KeepWidth and KeepHeight fix one side regardless of the rectangle's shape.
            /// </summary>
            KeepHeight = 0,
            KeepWidth = 1,
            KeepLongestSide = 2
        }

        #endregion
        #region Rotation 
        /// <summary>
        /// Rotates the camera view around an arbitrary axis (viewer rotation).
        /// </summary>
        /// <param name="rotationCenter">The center of rotation.</param>
        /// <param name="rotationAxis">The axis of rotation.</param>
        /// <param name="angle">Angle in degrees.</param>
        public CameraView RotateAround(Vectorf rotationCenter, Vectorf rotationAxis, float angle)
        {
            CameraView copy = this.Clone();
            // Center orbits the axis through rotationCenter while view offset and up turn with it.
            // The angle is in degrees and negated for RotateAroundVec, making a positive angle
            // counterclockwise when viewed from the tip of rotationAxis. Near and far are not
            // adjusted.
            angle = (float)(MW_D2R * angle);

            Vectorf cameraVectorFromCenter = this.CameraCenter - rotationCenter;
            Vectorf rotatedCamVector = RotateAroundVec(cameraVectorFromCenter, rotationAxis, -angle);
            Vectorf rotatedLookVector = RotateAroundVec(this.ViewDirection, rotationAxis, -angle);
            Vectorf rotatedUp = RotateAroundVec(this.CameraUpDir, rotationAxis, -angle);

            copy.CameraCenter = rotationCenter + rotatedCamVector;
            copy.CameraEye = copy.CameraCenter + rotatedLookVector;
            copy.CameraUpDir = rotatedUp;

            return copy;
        }
        #endregion
    }
    #endregion


    #region CircularArray

    /// <summary>
    /// A circular array that implements IEnumerable, ICollection, but only offers Add() as modification method.
    /// When capacity is full and value is added, old items are shifted out at the front.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class CircularArray<T> : ICollection<T>
    {
        /// <summary>
        /// Walks logical indexes 0..Count-1 through the indexer, so iteration runs oldest to newest
        /// wherever the ring starts. It snapshots modCount and MoveNext throws once the array has
        /// changed; Current does not check.
        /// </summary>
        private class CircularArrayEnumerator : IEnumerator<T>
        {
            private readonly CircularArray<T> array;
            private readonly int modCount;
            private int currentPos;

            public CircularArrayEnumerator(CircularArray<T> array)
            {
                this.array = array;
                this.modCount = array.modCount;
                // -1 marks the position before the first item; Current throws there and Reset
                // returns here.
                this.currentPos = -1;
            }

            #region Implementation of IEnumerator<T>
            public T Current
            {
                get
                {
                    if (currentPos == -1)
                    {
                        throw new InvalidOperationException();
                    }
                    return array[currentPos];
                }
            }

            #endregion

            #region Implementation of IDisposable

            public void Dispose()
            {
            }

            #endregion

            #region Implementation of IEnumerator

            object IEnumerator.Current
            {
                get
                {
                    if (currentPos == -1)
                    {
                        throw new InvalidOperationException();
                    }
                    return array[currentPos];
                }
            }

            public bool MoveNext()
            {
                if (modCount != array.modCount)
                {
                    throw new InvalidOperationException();
                }

                // Stops at Count, leaving currentPos on the last item; an empty array returns
                // false on the first call since -1 + 1 == 0.
                if (currentPos + 1 == array.Count)
                {
                    return false;
                }

                currentPos++;
                return true;
            }

            public void Reset()
            {
                currentPos = -1;
            }

            #endregion
        }
        /// <summary>
        /// Ring storage; once full, posOfFirstItem marks the oldest item and logical index i lives
        /// at (posOfFirstItem + i) % Capacity.
        /// </summary>
        private T[] data;
        private int capacity;
        private int itemCount;
        private int posOfFirstItem;
        /// <summary>
        /// Incremented by every mutation, including indexer writes, Clear, and Remove calls that
        /// find nothing.
        /// </summary>
        private int modCount;

        public CircularArray(int capacity)
        {
            // Capacity stays fixed until the Capacity setter reallocates.
            SetInternalArray(new T[capacity]);
        }

        public int Capacity
        {
            get { return capacity; }
            set
            {
                // Shrinking below Count throws; otherwise items are copied oldest first into the
                // new array and the ring restarts at slot 0 with Count unchanged.
                if (value < this.Count)
                {
                    throw new ArgumentOutOfRangeException();
                }
                this.UpdateModificationCount();
                T[] newData = new T[value];
                this.CopyTo(newData, 0);
                this.SetInternalArray(newData);
            }
        }

        private void SetInternalArray(T[] newDataArray)
        {
            data = newDataArray;
            capacity = newDataArray.Length;
            posOfFirstItem = 0;
        }

        public void Add(T value)
        {
            // Until full, items are appended at itemCount and posOfFirstItem stays 0. When full,
            // the oldest slot is overwritten and the start moves on. Example: capacity 3 holding
            // a, b, c; adding d gives storage [d, b, c] with posOfFirstItem 1, read back as b, c,
            // d.
            UpdateModificationCount();
            if (itemCount == Capacity)
            {
                data[posOfFirstItem] = value;
                // itemCount equals Capacity here, so this wraps modulo the capacity.
                posOfFirstItem = (posOfFirstItem + 1) % itemCount;
            }
            else
            {
                data[itemCount++] = value;
            }
        }

        public T this[int i]
        {
            get
            {
                RangeCheck(i);
                // RangeCheck limits i to 0..Count-1 before the logical index is mapped to its
                // slot.
                return data[(posOfFirstItem + i) % Capacity];
            }
            set
            {
                RangeCheck(i);
                data[(posOfFirstItem + i) % Capacity] = value;
                UpdateModificationCount();
            }
        }

        public bool IsFull
        {
            get { return Count == Capacity; }
        }

        #region Implementation of ICollection<T>

        public int Count
        {
            get { return itemCount; }
        }

        public void Clear()
        {
            UpdateModificationCount();
            // Only the count and start are reset; old values stay in their slots until
            // overwritten.
            itemCount = 0;
            posOfFirstItem = 0;
        }

        private void RangeCheck(int idx)
        {
            if (idx < 0 || idx >= itemCount)
            {
                throw new IndexOutOfRangeException();
            }
        }

        private void UpdateModificationCount()
        {
            modCount++;
        }

        #endregion

        #region Implementation of IEnumerable<T>

        public IEnumerator<T> GetEnumerator()
        {
            return new CircularArrayEnumerator(this);
        }

        #endregion

        #region Implementation of IEnumerable

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new CircularArrayEnumerator(this);
        }

        #endregion

        #region Implementation of ICollection<T>

        public bool Contains(T item)
        {
            // Linear search calling Equals on each stored value with item as argument.
            foreach (T value in this)
            {
                if (value.Equals(item))
                {
                    return true;
                }
            }
            return false;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            if (arrayIndex < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (array == null)
            {
                throw new ArgumentNullException();
            }
            if (arrayIndex + Count > array.Length)
            {
                throw new ArgumentException();
            }

            // Copies from posOfFirstItem to the end of the used storage, then the wrapped head.
            // With [d, b, c] and posOfFirstItem 1: first b, c, then d. While not full
            // posOfFirstItem is 0, so the second copy is empty.
            int sizeFirstPart = Count - posOfFirstItem;
            Array.Copy(data, posOfFirstItem, array, arrayIndex, sizeFirstPart);
            int sizeSecondPart = posOfFirstItem;
            Array.Copy(data, 0, array, arrayIndex + sizeFirstPart, sizeSecondPart);
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(T item)
        {
            UpdateModificationCount();
            // Rebuilds the ring in logical order without the first matching item, then restarts at
            // slot 0 with the same capacity.
            List<T> temp = new List<T>(this);
            if (temp.Remove(item))
            {
                T[] newData = new T[capacity];
                temp.CopyTo(newData);
                SetInternalArray(newData);
                itemCount = temp.Count;
                return true;
            }
            return false;
        }

        #endregion
    }

    #endregion


    #region Clonings

    public struct CloningPair
    {
        /// <summary>
        /// Ids of one cloning's source node and target node.
        /// </summary>
        public string Source;
        public string Target;

        public override string ToString()
        {
            return "(" + Source + "->" + Target + ")";
        }
    }

    public class Clonings : IClonings
    {
        public Clonings(IReadOnlyDictionary<string, string> targetSourceMapping, MachineTree machineTree)
        {
            // The mapping is resolved once here; Pairs is fixed afterwards.
            Pairs = FlattenCloningPairs(targetSourceMapping, machineTree);
        }

        #region Implementation of IClonings

        IEnumerable<CloningPair> IClonings.Pairs
        {
            get { return Pairs; }
        }

        #endregion

        public CloningPair[] Pairs { get; private set; }

        private static CloningPair[] FlattenCloningPairs(IReadOnlyDictionary<string, string> targetSourceMapping, MachineTree machineTree)
        {
            // Each entry maps a target id (key) to a source id (value). A source that is a
            // GeometryNode yields one pair with its target, which must be a GeometryNode too. Any
            // other source contributes every GeometryNode from FindAll, each fixture, workpiece or
            // stock paired with the target's first node of the same kind; other geometry kinds are
            // skipped. Output follows the dictionary's enumeration order.
            List<CloningPair> cloningPairs = new List<CloningPair>(targetSourceMapping.Count);

            foreach (KeyValuePair<string, string> dictionaryPair in targetSourceMapping)
            {
                string targetId = dictionaryPair.Key;
                string id = dictionaryPair.Value;

                // A node cannot be cloned onto itself; equal ids abort the whole construction.
                if (targetId == id)
                {
                    throw new InvalidOperationException("Source and target of cloning can't be equal!");
                }
                Node sourceNode = machineTree.Root.FindChildWithId(id);
                Node targetNode = machineTree.Root.FindChildWithId(targetId);

                if (sourceNode is GeometryNode sourceGeometryNode)
                {
                    // Throws when the target is not a GeometryNode, including when no node was
                    // found.
                    GeometryNode targetGeometryNode = targetNode as GeometryNode ?? throw new InvalidOperationException("Could not find target \"" + targetId + "\" for cloning!");
                    
                    cloningPairs.Add(new CloningPair { Source = sourceGeometryNode.Id, Target = targetGeometryNode.Id });
                }
                else
                {
                    foreach (GeometryNode geometryNode in sourceNode.FindAll<GeometryNode>())
                    {
                        GeometryNode targetGeometryNode;
                        if (geometryNode is FixtureNode)
                        {
                            targetGeometryNode = targetNode.FindFirst<FixtureNode>();
                        }
                        else if (geometryNode is WorkpieceNode)
                        {
                            targetGeometryNode = targetNode.FindFirst<WorkpieceNode>();
                        }
                        else if (geometryNode is StockNode)
                        {
                            targetGeometryNode = targetNode.FindFirst<StockNode>();
                        }
                        else
                        {
                            continue;
                        }
                        cloningPairs.Add(new CloningPair { Source = geometryNode.Id, Target = targetGeometryNode.Id });
                    }
                }
            }

            return cloningPairs.ToArray();
        }
    }
    #endregion

    #region DebugWin


    public static class DebugWin
    {
        public delegate void WriteLineHandler(object sender, string message);
        /// <summary>
        /// Static event: subscribers stay attached until removed, and with none attached messages
        /// are dropped.
        /// </summary>
        public static event WriteLineHandler OnWriteLine;

        public static void WriteLine(string message)
        {
            WriteLine(null, message);
        }

        public static void FormatLine(string message, params object[] args)
        {
            // InvariantCulture keeps formatting independent of the machine's locale, e.g. 1.5
            // never becomes 1,5.
            WriteLine(null, String.Format(System.Globalization.CultureInfo.InvariantCulture, message, args));
        }

        public static void WriteLine(object sender, string message)
        {
            OnWriteLine?.Invoke(sender, message);
        }
    }

    #endregion

    #region ExceptionHandler
    
    /// <summary>
    /// Global exception handler for use cases, which cannot call the associated components. Prefer to use delegate-Constructs instead.
    /// </summary>
    public class ExceptionHandler : IExceptionHandler
    {
        public delegate void ExceptionCatchHandler(object sender, Exception caughtException);
        public event ExceptionCatchHandler ExceptionCaught;

        public void ReportException(Exception exception)
        {
            // With no subscriber the exception is rethrown to the caller of ReportException,
            // wrapped in a new Exception.
            if (ExceptionCaught != null)
            {
                ExceptionCaught(this, exception);
            }
            else
            {
                throw new Exception("Exception was caught, but not handled", exception);
            }
        }

        public static void UnhandledException(object exceptionObj)
        {
            // Only logs through DebugWin; objects that are not Exceptions are logged through their
            // string form.
            Exception exception = exceptionObj as Exception;
            
            if (exception != null)
            {
                DebugWin.WriteLine("Unhandled exception occurred: " + exception);
            }
            else
            {
                DebugWin.WriteLine("Unhandled exception occurred and exception object could not be resolved: " + exceptionObj);
            }
        }

        /// <summary>
        /// To be used if task isn't awaited. Exception from tasks, which are not awaited, can be unobserved and lost otherwise.
        /// Only can be used for task without return value.
        /// </summary>
        /// <param name="task"></param>
        public void HandleExceptionWithContinuation(Task task)
        {
            // The continuation runs on the completing thread, skips cancelled tasks, and on
            // failure passes the task's AggregateException to GlobalInstance, whichever instance
            // this is called on. Reading Exception marks it observed.
            task.ContinueWith(x =>
            {
                if (x.Exception != null)
                {
                    GlobalInstance.ReportException((task.Exception));
                }
            }, TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Shared instance; its ReportException throws unless something subscribes to
        /// ExceptionCaught.
        /// </summary>
        public static readonly ExceptionHandler GlobalInstance = new ExceptionHandler();
    }
    #endregion

    #region ExceptionUtils
    public static class ExceptionUtils
    {
        public static string GetExtendedStackTrace(Exception exception)
        {
            // Recurses down InnerException, appending each level's ToString on a new line.
            return exception.ToString() + (exception.InnerException != null ? Environment.NewLine  + GetExtendedStackTrace(exception.InnerException) : "");
        }

        /// <summary>
        /// Keeps the exception's current stack trace when it is thrown again later.
        /// </summary>
        public static void PreserveStackTrace(Exception exception)
        {
            // Looks up a non-public Exception method by name; if the runtime has none, GetMethod
            // returns null and nothing is invoked.
            typeof(Exception).GetMethod("InternalPreserveStackTrace", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(exception, null);
        }

        public static void EatCancellation(Action action, out bool cancelled)
        {
            // An AggregateException counts as cancelled only if every inner exception is an
            // OperationCanceledException; otherwise Handle throws a new AggregateException of the
            // rest. Other exceptions propagate unchanged.
            try
            {
                action();
                cancelled = false;
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                return;
            }
            catch (AggregateException e)
            {
                e.Handle(x => x is OperationCanceledException);
                cancelled = true;
            }
        }

        public static async Task<bool> EatCancellationAsync(Func<Task> task)
        {
            // Same rules as EatCancellation for the awaited task, returning true when cancelled.
            try
            {
                await task();
                return false;
            }
            catch (OperationCanceledException)
            {
                return true;
            }
            catch (AggregateException e)
            {
                e.Handle(x => x is OperationCanceledException);
                return true;
            }
        }
    }
    #endregion

    #region ExceptionCache
    public class ExceptionCache : IExceptionHandler
    {
        private readonly object cacheLock = new object();
        /// <summary>
        /// Null while nothing is cached; created on the first report after each drain.
        /// </summary>
        private IList<Exception> cachedExceptions;
        public event ExceptionHandler.ExceptionCatchHandler ExceptionCaught;

        public IList<Exception> GetCachedExceptions()
        {
            // Hands over the list collected so far and starts afresh; returns null, not an empty
            // list, when nothing was reported since the last call.
            lock (cacheLock)
            {
                if (cachedExceptions == null)
                {
                    return null;
                }
                else
                {
                    IList<Exception> resExceptions = cachedExceptions;
                    cachedExceptions = null;
                    return resExceptions;
                }
            }
        }

        #region Implementation of IExceptionHandler
        public void ReportException(Exception exception)
        {
            lock (cacheLock)
            {
                if (cachedExceptions == null)
                {
                    cachedExceptions = new List<Exception>();
                }
                cachedExceptions.Add(exception);
            }

            // Raised after the lock is released, so handlers do not run while holding cacheLock;
            // with no subscriber the exception is still cached.
            ExceptionCaught?.Invoke(this, exception);
        }
        #endregion
    }
    #endregion

    #region DedicatedThreadJob
    public class DedicatedThreadJob<T>
    {
        private readonly System.Threading.ManualResetEvent executedEvent = new System.Threading.ManualResetEvent(false);
        private Exception occuredException;
        private T retVal;

        private DedicatedThreadJob()
        {
        }

        public static DedicatedThreadJob<T> StartNew(Func<T> function)
        {
            // The thread is started before the job is returned; the function's result or exception
            // is stored and the event is set in finally, so Get is released whichever way the
            // function ends.
            var res = new DedicatedThreadJob<T>();
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    res.retVal = function();
                }
                catch(Exception e)
                {
                    res.occuredException = e;
                }
                finally
                {
                    res.executedEvent.Set();
                }
            });
            thread.Start();
            return res;
        }

        public T Get()
        {
            // The event is manual-reset, so every later call returns at once with the same value
            // or throws the same stored exception.
            executedEvent.WaitOne();
            if (occuredException != null)
            {
                throw occuredException;
            }
            else
            {
                return retVal;
            }
        }
    }
#endregion

#region DisposeHelper
    public static class DisposeHelper
    {
        public static void DisposeAll(this IEnumerable<IDisposable> items)
        {
            // Null items are skipped.
            foreach (var item in items)
            {
                item?.Dispose();
            }
        }

        public static void DisposeAll<T>(this IEnumerable<Serializable<T>> items) where T: IDisposable
        {
            foreach (var item in items)
            {
                // Null values inside the wrappers are skipped.
                item.Value?.Dispose();
            }
        }

        public static void DisposeAll<T>(this IEnumerable<Optional<T>> items) where T : IDisposable
        {
            foreach (var item in items)
            {
                // Dispose is passed to each Optional's Match.
                item.Match(x => x.Dispose());
            }
        }
    }
#endregion
}
