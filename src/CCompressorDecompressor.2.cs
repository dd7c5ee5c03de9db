using System.IO;
using System.IO.Compression;

namespace WinLibrarian
{
    public class CCompressorDecompressor
    {
        /// <summary>
        /// Arrays of different lengths are unequal. A null array throws.
        /// </summary>
        public static bool Compare(ref byte[] buf1, ref byte[] buf2)
        {
            if (buf1.Length != buf2.Length)//. test#864
                return false;
            int i = buf1.Length;
            while (i-- > 0)
                if (buf1[i] != buf2[i])
                    return false;
            return true;
        }

        public static byte[] Compress(ref byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            DeflateStream cs = new DeflateStream(ms, CompressionMode.Compress, false);
            cs.Write(data, 0, data.Length);
            // Closing the DeflateStream flushes the final compressed block. It also closes ms, but
            // GetBuffer still works afterwards.
            cs.Close();

            // write to mem stream
            // return mem stream as data; ToArray holds only the bytes written, where GetBuffer
            // would add the unused capacity after them.
            byte[] d = ms.ToArray();

            ms.Close();
            return d;
        }
        public static byte[] Expand(ref byte[] data)
        {
            MemoryStream msdata = new MemoryStream(data);
            DeflateStream cs = new DeflateStream(msdata, CompressionMode.Decompress, false);
            // The whole stream is read, whatever its ratio.
            MemoryStream whole = new MemoryStream();
            cs.CopyTo(whole);
            byte[] buf = whole.GetBuffer();
            int i = (int)whole.Length;
            cs.Close();
            msdata.Close();

            byte[] newd = new byte[i];
            while (i-- > 0)
                newd[i] = buf[i];
            return newd;
        }
    }
}
