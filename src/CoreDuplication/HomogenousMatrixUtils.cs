namespace CoreDuplication
{
    /// <summary>
    /// Helper for homogeneous 4x4 transformation matrices.
    /// </summary>
    public class HomogenousMatrixUtils
    {
        /// <summary>
        /// Returns a new TransformationMatrix that contains only the translational part of the <param name="matrix"/>
        /// </summary>
        public static MeldeRix.TransformationMatrixManaged GetTranslationPart(MeldeRix.TransformationMatrixManaged matrix)
        {
            // Only the translation column is copied, so the rest of the new matrix keeps whatever
            // the default constructor sets.
            return new MeldeRix.TransformationMatrixManaged
            {
                [0,3] = matrix[0,3],
                [1,3] = matrix[1,3],
                [2,3] = matrix[2,3]
            };
        }
    }
}
