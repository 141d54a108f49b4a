// Stand-in for the decoder of DirectorySync.Strings' hidden table, which the first commit does
// not hold. By the owner's rule it decodes nothing: it answers an all-zero table, so every
// lookup gives the empty string.
using System.IO;

namespace DirectorySync
{
    internal static class StringTableDecoder
    {
        // Longer than the highest offset that Strings.GetString is called with (1306).
        private const int TableLength = 2048;

        internal static byte[] Decode(long key, Stream resource)
        {
            return new byte[TableLength];
        }
    }
}
