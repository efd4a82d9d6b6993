/*
 * Splits and rebuilds 4x4 transformation matrices whose translation sits in column 3, rows 0 to 2,
 * and converts between the float and double matrix types. GetRotationPart copies the matrix,
 * clears the translation column and the bottom row and sets [3, 3] to 1. GetTranslationPart places
 * only the translation column on a default-constructed matrix. The setters overwrite the
 * translation column of src in place and leave its other entries as they were.
 */
using System;
using System.Linq;

namespace MeldeRix.Util.Extensions
{
    public static class TransformationMatrixManagedExtensions
    {
        public static TransformationMatrixManaged GetRotationPart(this TransformationMatrixManaged src)
        {
            // The upper-left 3x3 block is kept as is, so any scale or shear in it stays in the
            // result too.
            return new TransformationMatrixManaged(src)
            {
                [0, 3] = 0,
                [1, 3] = 0,
                [2, 3] = 0,
                [3, 0] = 0,
                [3, 1] = 0,
                [3, 2] = 0,
                [3, 3] = 1
            };
        }

        /// <summary>
        /// Keeps the translation column of src on an identity matrix.
        /// </summary>
        public static TransformationMatrixManaged GetTranslationPart(this TransformationMatrixManaged src)
        {
            return new TransformationMatrixManaged()
            {
                [0, 3] = src[0, 3],
                [1, 3] = src[1, 3],
                [2, 3] = src[2, 3],
            };
        }

        /// <summary>
        /// translationPart is read as a matrix, and only its column 3 entries in rows 0 to 2 are
        /// used.
        /// </summary>
        public static void SetTranslationPart(this TransformationMatrixManaged src, TransformationMatrixManaged translationPart)
        {
            src[0, 3] = translationPart[0, 3];
            src[1, 3] = translationPart[1, 3];
            src[2, 3] = translationPart[2, 3];
        }

        public static Vectorf GetTranslationPartVector(this TransformationMatrixManaged src)
        {
            return new Vectorf(src[0, 3], src[1, 3], src[2, 3]);
        }

        public static void SetTranslationPartVector(this TransformationMatrixManaged src, Vectorf translationPart)
        {
            src[0, 3] = translationPart.X;
            src[1, 3] = translationPart.Y;
            src[2, 3] = translationPart.Z;
        }

        public static TransformationMatrixManaged Cast(this TransformationMatrixManagedD src)
        {
            if (src == null) { throw new ArgumentNullException(nameof(src)); }
            // Each element is narrowed to float, which keeps about seven significant digits;
            // GetData's element order is passed to the constructor unchanged.
            return new TransformationMatrixManaged(src.GetData().Select(x => (float)x).ToArray());
        }

        public static TransformationMatrixManagedD Cast(this TransformationMatrixManaged src)
        {
            if (src == null) { throw new ArgumentNullException(nameof(src)); }
            // Widening float to double is exact, so this direction loses nothing.
            return new TransformationMatrixManagedD(src.GetData().Select(x => (double)x).ToArray());
        }

        public static TransformationMatrixManaged Clone(this TransformationMatrixManaged src)
        {
            return new TransformationMatrixManaged(src);
        }
    }
}
