using System.IO;
using System.IO.Compression;

public class DataDeflate
{
    // Inflates the zlib stream (RFC 1950) in the first srcLen bytes of src into dst.
    // Returns the number of bytes written, or -1 where the data does not inflate or does not fit in dstLen.
    public static int Inflate(byte[] src, int srcLen, byte[] dst, int dstLen)
    {
        if (srcLen < 2 || (src[0] & 0x0F) != 8 || ((src[0] << 8) | src[1]) % 31 != 0)
        {
            return -1;
        }
        try
        {
            using (var stream = new DeflateStream(new MemoryStream(src, 2, srcLen - 2), CompressionMode.Decompress))
            {
                int length = 0, read;
                while (length < dstLen && (read = stream.Read(dst, length, dstLen - length)) > 0)
                {
                    length += read;
                }
                return stream.ReadByte() == -1 ? length : -1;
            }
        }
        catch (IOException)
        {
            return -1;
        }
    }
}
