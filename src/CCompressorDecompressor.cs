/*
 * Compresses and expands whole byte arrays in memory with raw DEFLATE, and compares two arrays
 * element by element. Compress and Expand are inverses, so Compare can check that a round trip
 * gave back the input. All three methods are static and share no state. Every buffer is held fully
 * in memory at once, with no streaming to or from files.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace WinLibrarian
{
    /// <summary>
    /// This class contains helpful functionality for incapsulating machinery that compresses/decompresses streams of bytes.
    /// </summary>
    /// 

    public class CCompressorDecompressor
    {

        /// <summary>
        /// Null arrays throw. Two empty arrays compare equal. Arrays of different lengths fail at
        /// once, without reading any element.
        /// </summary>
        public static bool Compare(ref byte[] buf1, ref byte[] buf2)
        {
            if (buf1.Length != buf2.Length)
            {
                return false;
            }

            int i = buf1.Length;

            // Walks from the last index down to 0 and stops at the first mismatch.
            while (i-- > 0)
            {
                if (buf1[i] != buf2[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static byte[] Compress(ref byte[] data)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // The final DEFLATE block is written only when this stream is disposed, and
                // leaveOpen false makes that dispose close ms too.
                using (System.IO.Compression.DeflateStream strm = new DeflateStream(ms, System.IO.Compression.CompressionMode.Compress, false))
                {
                    strm.Write(data, 0, data.Length);
                }
                // This read comes after the inner using ends, so the output includes the final
                // block. MemoryStream.ToArray still works once the stream is closed.
                byte[] buf = ms.ToArray();
                ms.Close();
                return buf;
            }
        }


        /// <summary>
        /// Input must be raw DEFLATE data; malformed data throws InvalidDataException.
        /// </summary>
        public static byte[] Expand(ref byte[] data)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
            {
                using (System.IO.Compression.DeflateStream strm = new DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress, false))
                {
                    // The whole stream is read, whatever its ratio. Only the sz bytes actually
                    // read are copied into the result.
                    System.IO.MemoryStream whole = new System.IO.MemoryStream();
                    strm.CopyTo(whole);
                    // GetBuffer returns the stream's internal array, whose capacity can exceed
                    // Length. For example, 10 decompressed bytes may sit in a 256-byte buffer,
                    // which is why only sz bytes are kept.
                    byte[] buf = whole.GetBuffer();
                    int sz = (int)whole.Length;
                    strm.Close();
                    ms.Close();
                    byte[] retBuf = new byte[sz];
                    while (sz-- > 0)
                    {
                        retBuf[sz] = buf[sz];
                    }

                    return retBuf;
                }
            }
        }
    }
}
