/*
 * Wraps chunk bytes in a zlib stream and unwraps them again. Compressing writes the header, lets
 * DeflateStream produce the raw deflate data, then appends the Adler-32 of the input.
 * Uncompressing checks the header, inflates the bytes between header and trailer, and compares the
 * Adler-32 of the result with the trailer.
 */
using System.IO;
using System.IO.Compression;

namespace ObbeZa
{
    /// <summary>
    /// Compression of the file chunks in the zlib format (RFC 1950): a two-byte header, the
    /// deflate data and the Adler-32 checksum of the original bytes, big-endian.
    /// </summary>
    public class CompressionHelper
    {
        public byte[] compressFileAndWriteToFile(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                // These two header bytes pass the test in uncompressFileAndWriteToFile: 0x78 has 8
                // in its low four bits, and 0x789C is 30876 = 31 × 996.
                output.WriteByte(0x78);
                output.WriteByte(0x9C);
                // leaveOpen is true and the block closes before the trailer is written, because
                // disposing the DeflateStream flushes its last block; the checksum must come after
                // that block.
                using (DeflateStream deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
                {
                    deflate.Write(data, 0, data.Length);
                }
                uint adler = Adler32(data, data.Length);
                output.WriteByte((byte)(adler >> 24));
                output.WriteByte((byte)(adler >> 16));
                output.WriteByte((byte)(adler >> 8));
                output.WriteByte((byte)adler);
                return output.ToArray();
            }
        }

        /// <summary>The original bytes of a zlib stream; a damaged stream throws InvalidDataException.</summary>
        public byte[] uncompressFileAndWriteToFile(byte[] data)
        {
            // Six bytes is the least a stream can hold: the two header bytes and the four-byte
            // checksum.
            if (data.Length < 6 || (data[0] & 0x0F) != 8 || ((data[0] << 8) | data[1]) % 31 != 0)
            {
                throw new InvalidDataException("Not a zlib stream");
            }
            byte[] result;
            using (MemoryStream input = new MemoryStream(data, 2, data.Length - 6))
            using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                inflate.CopyTo(output);
                result = output.ToArray();
            }
            int end = data.Length - 4;
            uint expected = ((uint)data[end] << 24) | ((uint)data[end + 1] << 16) | ((uint)data[end + 2] << 8) | data[end + 3];
            if (Adler32(result, result.Length) != expected)
            {
                throw new InvalidDataException("zlib checksum mismatch");
            }
            return result;
        }

        /// <summary>
        /// Empty input gives 1 (a=1, b=0); the single byte 97 gives a=98 and b=98, so 0x00620062.
        /// </summary>
        private static uint Adler32(byte[] data, int length)
        {
            const uint Mod = 65521;
            uint a = 1;
            uint b = 0;
            int index = 0;
            while (index < length)
            {
                // 5552 bytes is the longest run before b can overflow 32 bits.
                int block = System.Math.Min(5552, length - index);
                for (int i = 0; i < block; i++)
                {
                    a += data[index + i];
                    b += a;
                }
                a %= Mod;
                b %= Mod;
                index += block;
            }
            return (b << 16) | a;
        }
    }
}
