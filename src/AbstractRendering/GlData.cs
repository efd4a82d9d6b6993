/*
 * Holds per-group render bookkeeping: a modification count, two display list ids, vertex and index
 * buffer ids with their data lengths, a group id and a center point.
 */
namespace MeldeRix.AbstractRendering
{
    public class GlData
    {
        public int ModCount;
        public int DisplayListId;
        public int DisplayListIdNoColorData;
        public int DataVbo;
        public int IndexVbo;
        public int VertexDataLength;
        public int IndexDataLength;

        public int GroupId;
        public Vectorf Center;

        public GlData()
        {
            ModCount = 0;
            DisplayListId = 0;
            DisplayListIdNoColorData = 0;
            // Buffer ids start at -1, while display list ids start at 0.
            DataVbo = -1;
            IndexVbo = -1;
            VertexDataLength = 0;
            IndexDataLength = 0;

            GroupId = 0;
            Center = new Vectorf(0.0f, 0.0f, 0.0f);
        }
    }
}
