// Stand-in for the maker's geometry library (binary STL reading and writing): small working replacement written from the project's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MeldeRix
{
    /// <summary>What the 80-byte header of a binary STL file held; nothing reads it, so the stand-in keeps none.</summary>
    public class HeaderDataf
    {
    }

    /// <summary>Reads and writes meshes as binary STL (little-endian floats).</summary>
    public static class StlIO
    {
        private const int HeaderSize = 80;

        /// <summary>
        /// Reads the triangles of a binary STL stream into the mesh; equal corner positions are
        /// merged into one mesh point. Bytes after the last triangle are not read.
        /// </summary>
        public static void ReadSTLBinary(Stream stream, Meshf mesh, HeaderDataf header)
        {
            var reader = new BinaryReader(stream, Encoding.ASCII, true);
            byte[] headerBytes = reader.ReadBytes(HeaderSize);
            if (headerBytes.Length < HeaderSize)
            {
                throw new InvalidDataException("The STL stream is shorter than its header.");
            }
            uint count = reader.ReadUInt32();
            var index = new Dictionary<(float, float, float), int>();
            var corner = new int[3];
            for (uint t = 0; t < count; ++t)
            {
                // The stored face normal is not kept: it follows from the corner order.
                reader.ReadSingle();
                reader.ReadSingle();
                reader.ReadSingle();
                for (int k = 0; k < 3; ++k)
                {
                    var key = (reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    if (!index.TryGetValue(key, out int i))
                    {
                        i = mesh.AddPoint(new Vectorf(key.Item1, key.Item2, key.Item3));
                        index[key] = i;
                    }
                    corner[k] = i;
                }
                reader.ReadUInt16();
                mesh.AddTriangle(corner[0], corner[1], corner[2]);
            }
        }

        /// <summary>Writes the mesh's triangles as binary STL, each with its face normal.</summary>
        public static void WriteSTLBinary(Stream stream, BaseReadonlyMeshf mesh)
        {
            var writer = new BinaryWriter(stream, Encoding.ASCII, true);
            var headerBytes = new byte[HeaderSize];
            byte[] text = Encoding.ASCII.GetBytes("binary STL, unit " + mesh.Units);
            Array.Copy(text, headerBytes, Math.Min(text.Length, HeaderSize));
            writer.Write(headerBytes);
            writer.Write((uint)mesh.TriangleCount);
            for (int t = 0; t < mesh.TriangleCount; ++t)
            {
                Write(writer, mesh.GetTriangleNormalVector(t));
                Write(writer, mesh.GetTriangleFirstVertexPosition(t));
                Write(writer, mesh.GetTriangleSecondVertexPosition(t));
                Write(writer, mesh.GetTriangleThirdVertexPosition(t));
                writer.Write((ushort)0);
            }
            writer.Flush();
        }

        private static void Write(BinaryWriter writer, Vectorf v)
        {
            writer.Write(v.X);
            writer.Write(v.Y);
            writer.Write(v.Z);
        }
    }
}
