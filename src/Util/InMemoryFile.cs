/*
 * Holds a file name together with its bytes in memory, and ToString shows the name with a size
 * scaled in steps of 1000.
 */
using System;

namespace MeldeRix.Util
{
    [Serializable]
    public struct InMemoryFile
    {
        public string Name;
        public byte[] Data;

        public InMemoryFile(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public override string ToString()
        {
            var sizes = new[] { "B", "KB", "MB", "GB", "TB" };
            double len = Data.Length;
            // For 1,500,000 bytes, log base 1000 is about 2.06, so order is 2 and the text reads
            // "1.50 MB". Empty data takes order 0 and shows "0.00 B".
            var order = len > 0 ? (int)Math.Floor(Math.Log(len, 1000)) : 0;
            len = len / Math.Pow(1000, order);

            return string.Format("{0} ({1:F2} {2})", Name, len, sizes[order]);
        }

    }
}
