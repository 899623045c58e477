/*
 * Turns an iPhone app's image file into a GDI+ image. A single pass over the PNG chunks notes any
 * CgBI chunk, reads the size and colour type from IHDR, and gathers every IDAT payload. Plain
 * files go straight to GDI+. Crushed ones are inflated, unfiltered row by row (Paeth is one of the
 * filters), un-premultiplied and written into a 32bpp bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace U.MobileTool
{
    /// <summary>
    /// Reads the PNG files of iPhone apps, which Apple's tools store "crushed" (CgBI).
    /// </summary>
    public static class iPhonePNG
    {
        /// <summary>
        /// Decodes a CgBI or a plain image file; the file is not kept open.
        /// </summary>
        public static Image ImageFromFile(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            int width = 0, height = 0, channels = 4;
            bool cgbi = false;
            MemoryStream idat = new MemoryStream();
            // Chunks start after the 8-byte signature. Each is a 4-byte length, a 4-byte type, the
            // data and a 4-byte CRC, hence the step of length + 12.
            for (int pos = 8; pos + 8 <= data.Length;)
            {
                int length = ReadInt(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                if (type == "CgBI")
                {
                    cgbi = true;
                }
                else if (type == "IHDR")
                {
                    width = ReadInt(data, pos + 8);
                    height = ReadInt(data, pos + 12);
                    // Colour type 6 is RGBA; any other type is read as 3 bytes per pixel.
                    channels = data[pos + 17] == 6 ? 4 : 3;
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, pos + 8, length);
                }
                pos += length + 12;
            }
            if (!cgbi)
            {
                using (MemoryStream stream = new MemoryStream(data))
                using (Image image = Image.FromStream(stream))
                {
                    // GDI+ needs the stream kept open for an image loaded from it, so copying into
                    // a new Bitmap lets the stream be disposed.
                    return new Bitmap(image);
                }
            }

            // The IDAT data is raw deflate; each row is filtered as in PNG; pixels are BGR(A) with
            // premultiplied alpha, the byte order of a 32bpp ARGB bitmap in memory.
            int stride = width * channels;
            // One extra byte per row holds its filter type; for example, width 2 with 4 channels
            // gives rows of 9 bytes.
            byte[] pixels = new byte[(stride + 1) * height];
            idat.Position = 0;
            using (DeflateStream inflate = new DeflateStream(idat, CompressionMode.Decompress))
            {
                for (int read = 0, n; read < pixels.Length && (n = inflate.Read(pixels, read, pixels.Length - read)) > 0; read += n)
                {
                }
            }
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // prior starts as zeros, so the first row's Up, Average and Paeth filters see an
            // all-zero row above, as PNG defines.
            byte[] prior = new byte[stride];
            byte[] row = new byte[stride];
            byte[] argb = new byte[width * 4];
            for (int y = 0; y < height; y++)
            {
                int filter = pixels[y * (stride + 1)];
                Array.Copy(pixels, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? row[i - channels] : 0;
                    int upLeft = i >= channels ? prior[i - channels] : 0;
                    row[i] = (byte)(row[i] + (filter == 1 ? left : filter == 2 ? prior[i] : filter == 3 ? (left + prior[i]) / 2 : filter == 4 ? Paeth(left, prior[i], upLeft) : 0));
                }
                for (int x = 0; x < width; x++)
                {
                    int alpha = channels == 4 ? row[x * channels + 3] : 255;
                    for (int c = 0; c < 3; c++)
                    {
                        // Undoes premultiplication: a stored 64 with alpha 128 becomes 64 * 255 /
                        // 128 = 127, and alpha 0 yields 0.
                        argb[x * 4 + c] = (byte)(alpha == 0 ? 0 : Math.Min(255, row[x * channels + c] * 255 / alpha));
                    }
                    argb[x * 4 + 3] = (byte)alpha;
                }
                Marshal.Copy(argb, 0, bits.Scan0 + y * bits.Stride, argb.Length);
                // Swapping buffers makes the decoded row the next row's prior without allocating.
                byte[] swap = prior;
                prior = row;
                row = swap;
            }
            bitmap.UnlockBits(bits);
            return bitmap;
        }

        private static int ReadInt(byte[] data, int pos)
        {
            // Big-endian, the byte order PNG uses for lengths and sizes.
            return data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3];
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            // Returns whichever neighbour is nearest a + b - c, with ties favouring a, then b. For
            // a=10, b=20, c=15, p=15 and c is returned.
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
