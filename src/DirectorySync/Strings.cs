/*
 * Loads an embedded resource once into a byte table and returns strings from it by byte offset.
 * Each entry is a length prefix followed by that many bytes of UTF-16 text.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace DirectorySync
{
    internal class Strings
    {
        static Strings()
        {
            if (stringTable == null)
            {
                String resourceName = "ZGRzcnYk";
                Byte[] rawName = System.Convert.FromBase64String(resourceName);
                resourceName = System.Text.Encoding.UTF8.GetString(rawName, 0, rawName.Length);
                System.IO.Stream resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                stringTable = StringTableDecoder.Decode(97L, resource);
            }
        }
        /// <summary>
        /// The index is a byte offset into the table, not a string number. The prefix is 1, 2 or 4
        /// bytes long, and its top bits give the size. For example, the bytes 0x81 0x04 give (0x01
        /// &lt;&lt; 8) | 0x04 = 260.
        /// </summary>
        internal static string GetString(int index)
        {
            int l = 0;
            if ((stringTable[index] & 0x80) == 0)
            {
                l = stringTable[index++];
            }
            else if ((stringTable[index] & 0x40) == 0)
            {
                l = (stringTable[index] & ~0x80) << 8;
                l |= stringTable[index + 1];
                index += 2;
            }
            else
            {
                l = ((stringTable[index] & ~0xC0) << 24);
                l |= (stringTable[index + 1] << 16);
                l |= (stringTable[index + 2] << 8);
                l |= stringTable[index + 3];
                index += 4;
            }
            // The length counts bytes, so a value of 10 gives five characters, and a value of zero
            // gives an empty string.
            if (l < 1)
            {
                return string.Empty;
            }
            // Interning makes repeated lookups of the same entry return one shared instance.
            return string.Intern(System.Text.Encoding.Unicode.GetString(stringTable, index, l));
        }
        internal static readonly byte[] stringTable;
    }
}
