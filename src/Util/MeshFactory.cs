/*
 * Builds arrow-shaped meshes. A straight arrow comes from revolving a 2D outline about X. The Y
 * and Z variants rotate that arrow, and a bent arrow warps a finely sliced copy onto a quarter
 * circle. Three bent arrows, spread around X and shrunk, are combined with a sphere and a straight
 * arrow into one mesh.
 */
using System;

namespace MeldeRix.Util
{
    public static class MeshFactory
    {
        /// <summary>
        /// The outline rises from the axis to a shaft of half-height 3 and runs along it to x=50.
        /// It then steps out to 7 for the head and ends at the tip (65,0). Extra slices only add
        /// shaft points so that later warping bends smoothly; slices=8 puts shaft points at x=6.25,
        /// 12.5, up to 50.
        /// </summary>
        static Meshf CreateArrowInXAxis(int slices = 1)
        {
            var pl = new Polyline2df();
            pl.AddPoint(0, 0);
            pl.AddPoint(0, 3);
            for (int i = 0; i < slices; i++)
            {//+ 1 for the closing height
                pl.AddPoint(((float)((i + 1) * 50)) / slices, 3);
            }
            pl.AddPoint(50, 7);
            pl.AddPoint(65, 0);
            return Meshf.CreateRevolved(Unit.Millimeter, pl, 10, Axis.X, false);
        }
        /// <summary>
        /// A call with no arguments binds here rather than to the optional-parameter overload,
        /// because C# prefers the candidate with no omitted optional arguments.
        /// </summary>
        public static Meshf CreateArrowInXAxis()
        {
            return CreateArrowInXAxis(1);
        }
        public static Meshf CreateArrowInYAxis()
        {
            var arr = CreateArrowInXAxis();
            arr.Transform(TransformationMatrixManaged.Create3dRotation(new Vectorf(0,0,1),90,AngleUnit.Degree));
            return arr;
        }
        public static Meshf CreateArrowInZAxis()
        {
            var arr = CreateArrowInXAxis();
            arr.Transform(TransformationMatrixManaged.Create3dRotation(new Vectorf(0, 1, 0), -90, AngleUnit.Degree));
            return arr;
        }

        static Meshf CreateBentArrow()
        {
            // Eight slices give the shaft enough vertices to follow the curve.
            var arr = CreateArrowInXAxis(8);
            float totalXLenght = arr.BoundingBox.DeltaX ;
            float angle = 90;
            // The radius is chosen so that an arc as long as the arrow spans the angle. For an
            // extent of 65 and 90 degrees this gives 65 / π / 2 / 0.25 ≈ 41.4, and 41.4 × π/2 ≈
            // 65.
            float radius = totalXLenght/ (float)Math.PI / 2.0f/(angle/360.0f);
            for (int i = 0; i < arr.PointCount;++i)
            {
                var point = arr.GetPoint(i);
                // Each vertex turns x into an angle around the origin and y into a smaller radius.
                // So x=0 lands at (0, radius − y) and the far end at (radius − y, 0), while Z is
                // untouched.
                float currentRadius = radius - point.Y;
                float tempAngle = (point.X / totalXLenght) * angle;
                point.X = (float)Math.Sin((tempAngle * Math.PI) / 180.0f) * currentRadius;
                point.Y = (float)Math.Cos((tempAngle * Math.PI) / 180.0f) * currentRadius;
                arr.SetPoint(i, point);
            }
            return arr;
        }

        public static Meshf CreateBentArrowsAroundXAxis()
        {
            var xArr = CreateArrowInXAxis();
            var bentArrow = CreateBentArrow();

            bentArrow.Transform(TransformationMatrixManaged.Create3dRotation(new Vectorf(0,1,0), -90, AngleUnit.Degree));

            var bentArrow2 = CreateBentArrow();
            // Same Y rotation as the first bent arrow, combined with 120 or 240 degrees about X so
            // the three sit evenly around that axis.
            bentArrow2.Transform(TransformationMatrixManaged.Create3dRotation(new Vectorf(1, 0, 0), 120, AngleUnit.Degree)*
                TransformationMatrixManaged.Create3dRotation(new Vectorf(0, 1, 0), -90, AngleUnit.Degree));
            var bentArrow3 = CreateBentArrow();
            bentArrow3.Transform(TransformationMatrixManaged.Create3dRotation(new Vectorf(1, 0, 0), 240, AngleUnit.Degree) *
                TransformationMatrixManaged.Create3dRotation(new Vectorf(0, 1, 0), -90, AngleUnit.Degree));



            Meshf mesh = new Meshf(bentArrow);
            mesh.AddMesh(bentArrow2);
            mesh.AddMesh(bentArrow3);

            // Scaling and the shift below happen before the sphere and straight arrow are added,
            // so only the three bent arrows are affected.
            mesh.Scale(0.5f);

            mesh.Transform(TransformationMatrixManaged.Create3dTranslation(xArr.BoundingBox.DeltaX/3.0f, 0, 0));
            mesh.AddMesh(Meshf.CreateSphere(Unit.Millimeter, new Vectorf(), 4.5f, 20));
            mesh.AddMesh(xArr);

            return mesh;
        }

    }
}
