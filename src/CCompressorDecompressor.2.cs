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
            // return mem stream as data
            byte[] d = ms.GetBuffer();

            //. for some reason the buffer doesn't end when the stream ends ...

            ms.Close();
            return d;
        }
        public static byte[] Expand(ref byte[] data)
        {
            MemoryStream msdata = new MemoryStream(data);
            DeflateStream cs = new DeflateStream(msdata, CompressionMode.Decompress, false);
            byte[] buf = new byte[data.Length*2];

            // One Read call fills the result, capped at twice the input, so 100 compressed bytes
            // yield at most 200.
            int i = cs.Read(buf, 0, buf.Length);
            cs.Close();
            msdata.Close();

            byte[] newd = new byte[i];
            while (i-- > 0)
                newd[i] = buf[i];
            return newd;
        }
    }
}
