// Stand-in for the maker's fixture mesh helper (part of the material-removal engine): small working replacement written from the project's calls.
namespace MeldeRix.Simulations.Verification
{
    public static class FixtureMeshCreator
    {
        /// <summary>A closed box mesh (12 outward-facing triangles) filling the bounding box.</summary>
        public static Meshf CreateBox(BoundingBoxf box, Unit units)
        {
            return VerifierGeometry.CreateBox(box, units);
        }
    }
}
