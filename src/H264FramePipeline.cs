/*
 * Converts frames between GDI+ bitmaps and NV12, rewrites length-prefixed H.264 samples as Annex
 * B, and packs or unpacks one access unit as a message dictionary. A bitmap passes through
 * ReadPixels and the integer BT.601 formulas in ConvertBgraToNv12. NV12 comes back to a bitmap
 * through the inverse formulas and Clamp in ConvertNv12ToBitmap. BuildPayload and TryAssemble are
 * the two ends of one message: the "chunks" list and "byteLength" that one writes are the fields
 * the other checks, and IntValue reads the number back. All members are static and share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace WelmeVo
{
    /// <summary>
    /// Frame conversion and relay packetization around the Media Foundation transforms: BGRA to
    /// NV12 and back (BT.601, video range), length-prefixed NAL units to Annex B, and the relay
    /// message that carries one access unit as base64 chunks.
    /// </summary>
    public static class H264FramePipeline
    {
        /// <summary>
        /// Raw bytes per chunk; a multiple of three, so every chunk but the last encodes without
        /// base64 padding.
        /// </summary>
        private const int ChunkBytes = 48 * 1024;

        /// <summary>
        /// Clearing bit 0 rounds each side down to even, so 321x181 becomes 320x180; even sizes
        /// pass unchanged.
        /// </summary>
        public static Size EvenSize(Size size)
        {
            // NV12 stores one chroma pair per 2x2 block, so odd edges are dropped.
            return new Size(size.Width & ~1, size.Height & ~1);
        }

        public static byte[] ConvertBgraToNv12(Bitmap bitmap, out int width, out int height)
        {
            // Only the even-sized top-left region is read, so a trailing odd row or column is left
            // out of the frame.
            Size even = EvenSize(bitmap.Size);
            width = even.Width;
            height = even.Height;
            byte[] bgra = ReadPixels(bitmap, width, height);
            // The layout is a full-resolution Y plane of width*height bytes, then an interleaved
            // U,V plane of width bytes per row for height/2 rows. For 320x180 that is 57600 +
            // 28800 = 86400 bytes, and a zero width or height gives an empty array.
            byte[] nv12 = new byte[width * height * 3 / 2];
            int chroma = width * height;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int p = (y * width + x) * 4;
                    // Fixed-point luma with 8 fractional bits, offset into video range. White
                    // (255,255,255) gives ((220*255+128)>>8)+16 = 219+16 = 235, and black gives
                    // 16. p+2 is red, p+1 green and p blue, as Format32bppArgb lies in memory.
                    nv12[y * width + x] = (byte)(((66 * bgra[p + 2] + 129 * bgra[p + 1] + 25 * bgra[p] + 128) >> 8) + 16);
                }
            }
            for (int y = 0; y < height; y += 2)
            {
                for (int x = 0; x < width; x += 2)
                {
                    // Chroma is taken from the average colour of the 2x2 block.
                    int b = 0, g = 0, r = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        // i walks the block's top-left, top-right, bottom-left and bottom-right
                        // pixels: i/2 picks the row and i%2 the column.
                        int p = ((y + i / 2) * width + x + i % 2) * 4;
                        b += bgra[p];
                        g += bgra[p + 1];
                        r += bgra[p + 2];
                    }
                    // Adding 2 before dividing by 4 rounds the average to the nearest value
                    // instead of down.
                    b = (b + 2) / 4;
                    g = (g + 2) / 4;
                    r = (r + 2) / 4;
                    // The chroma row for block row y/2 starts at chroma + (y/2)*width. Since x is
                    // even, U lands on an even offset and V right after it.
                    int uv = chroma + (y / 2) * width + x;
                    // For any grey the weights cancel (-38-74+112 and 112-94-18 are both 0), so U
                    // and V are both 128.
                    nv12[uv] = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                    nv12[uv + 1] = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                }
            }
            return nv12;
        }

        /// <summary>
        /// Expects even width and height, with nv12 holding at least width*height*3/2 bytes in the
        /// layout ConvertBgraToNv12 writes; every output pixel is opaque.
        /// </summary>
        public static Bitmap ConvertNv12ToBitmap(byte[] nv12, int width, int height)
        {
            byte[] bgra = new byte[width * height * 4];
            int chroma = width * height;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // x & ~1 and y/2 point every pixel of a 2x2 block at the same U,V pair, the
                    // one averaged when the frame was converted to NV12.
                    int uv = chroma + (y / 2) * width + (x & ~1);
                    // Inverse fixed-point BT.601 scales Y out of video range by 298/256. With Y =
                    // 235 and neutral chroma, (298*219+128)>>8 = 255, so video-range white returns
                    // to full white.
                    int c = 298 * (nv12[y * width + x] - 16);
                    int d = nv12[uv] - 128;
                    int e = nv12[uv + 1] - 128;
                    int p = (y * width + x) * 4;
                    // Saturated colours can land outside 0..255. For example, Y 255 with U 255
                    // gives blue (71222+65532+128)>>8 = 534 before Clamp caps it.
                    bgra[p] = Clamp((c + 516 * d + 128) >> 8);
                    bgra[p + 1] = Clamp((c - 100 * d - 208 * e + 128) >> 8);
                    bgra[p + 2] = Clamp((c + 409 * e + 128) >> 8);
                    bgra[p + 3] = 255;
                }
            }
            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    // The copy goes row by row because the bitmap's Stride can be wider than
                    // width*4.
                    Marshal.Copy(bgra, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        public static byte[] NormalizeToAnnexB(byte[] bytes)
        {
            // Null input, input shorter than 4 bytes, or input already starting with a 3- or
            // 4-byte start code is returned as the same array.
            if (bytes == null || bytes.Length < 4 || (bytes[0] == 0 && bytes[1] == 0 && (bytes[2] == 1 || (bytes[2] == 0 && bytes[3] == 1))))
            {
                return bytes;
            }
            // Otherwise the sample holds 4-byte big-endian length prefixes (AVCC), each replaced
            // by a start code. Lengths that overrun the sample leave it as it was.
            using (MemoryStream output = new MemoryStream(bytes.Length + 16))
            {
                int offset = 0;
                while (offset + 4 <= bytes.Length)
                {
                    // The big-endian length is built in a long so that a first byte of 0x80 or
                    // more stays positive. For example, 00 00 00 02 AA BB becomes 00 00 00 01 AA
                    // BB.
                    long length = ((long)bytes[offset] << 24) | ((long)bytes[offset + 1] << 16) | ((long)bytes[offset + 2] << 8) | bytes[offset + 3];
                    offset += 4;
                    // Checking against the remaining byte count also keeps the later (int) casts
                    // in range.
                    if (length > bytes.Length - offset)
                    {
                        return bytes;
                    }
                    output.Write(new byte[] { 0, 0, 0, 1 }, 0, 4);
                    output.Write(bytes, offset, (int)length);
                    offset += (int)length;
                }
                // If fewer than 4 bytes are left over for another prefix, the input is also
                // returned unchanged.
                return offset == bytes.Length ? output.ToArray() : bytes;
            }
        }

        public static Dictionary<string, object> BuildPayload(byte[] annexB, int width, int height, long sequence, H264QualitySettings quality, bool forceKeyFrame)
        {
            H264NalInfo info = H264NalInfo.Parse(annexB);
            if (info.NalTypes.Count == 0)
            {
                // When H264NalInfo finds no NAL unit there is no message, so an empty or
                // unparseable sample produces nothing to send.
                return null;
            }
            List<string> chunks = new List<string>();
            // For example, 100000 bytes split into chunks of 49152, 49152 and 1696 bytes, and each
            // full chunk becomes 65536 base64 characters.
            for (int offset = 0; offset < annexB.Length; offset += ChunkBytes)
            {
                chunks.Add(Convert.ToBase64String(annexB, offset, Math.Min(ChunkBytes, annexB.Length - offset)));
            }
            return new Dictionary<string, object>
            {
                { "width", width },
                { "height", height },
                { "sequence", sequence },
                { "keyFrame", info.KeyFrame },
                { "hasSps", info.HasSps },
                { "hasPps", info.HasPps },
                { "nalTypes", info.NalTypes.ToArray() },
                { "forcedKeyFrame", forceKeyFrame },
                { "targetBitrateKbps", quality.TargetBitrateKbps },
                { "maxFrameRate", quality.MaxFrameRate },
                { "keyFrameIntervalFrames", quality.KeyFrameIntervalFrames },
                { "byteLength", annexB.Length },
                { "chunks", chunks }
            };
        }

        public static bool TryAssemble(Dictionary<string, object> message, out byte[] annexB, out string reason)
        {
            annexB = null;
            reason = string.Empty;
            object chunks;
            // A string is rejected because it is itself IEnumerable and would be walked as
            // characters.
            if (message == null || !message.TryGetValue("chunks", out chunks) || !(chunks is IEnumerable) || chunks is string)
            {
                reason = "H.264 payload has no chunks.";
                return false;
            }
            // A missing, zero or negative byteLength fails here, before any chunk is decoded.
            int byteLength = IntValue(message, "byteLength", -1);
            if (byteLength <= 0)
            {
                reason = "H.264 payload length is missing.";
                return false;
            }
            using (MemoryStream output = new MemoryStream(byteLength))
            {
                foreach (object chunk in (IEnumerable)chunks)
                {
                    byte[] bytes;
                    try
                    {
                        // The cast is inside the try, so a chunk that is null or not a string is
                        // also reported as not valid base64.
                        bytes = Convert.FromBase64String((string)chunk);
                    }
                    catch (Exception)
                    {
                        reason = "H.264 payload chunk is not valid base64.";
                        return false;
                    }
                    output.Write(bytes, 0, bytes.Length);
                }
                // This catches missing, extra or truncated chunks. An empty chunk list always
                // fails here, since byteLength is positive.
                if (output.Length != byteLength)
                {
                    reason = "H.264 payload length " + output.Length + " does not match byteLength " + byteLength + ".";
                    return false;
                }
                annexB = output.ToArray();
                return true;
            }
        }

        /// <summary>
        /// Reads a number as BuildPayload stored it or as JavaScriptSerializer gives it back (int,
        /// long or decimal); a missing or non-numeric value gives the fallback.
        /// </summary>
        public static int IntValue(Dictionary<string, object> source, string key, int fallback)
        {
            object raw;
            if (source == null || !source.TryGetValue(key, out raw) || raw == null)
            {
                return fallback;
            }
            try
            {
                // Convert.ToInt32 rounds a decimal to the nearest whole number and parses a
                // numeric string. A value outside the int range throws and gives the fallback,
                // like any other failed conversion.
                return Convert.ToInt32(raw);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        private static byte[] ReadPixels(Bitmap bitmap, int width, int height)
        {
            byte[] bgra = new byte[width * height * 4];
            // Format32bppArgb has GDI+ deliver any source format as 4 bytes per pixel in B, G, R,
            // A order. Because only the even rectangle is locked, the Stride still spans the whole
            // bitmap row, so the copy goes row by row.
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * width * 4, width * 4);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bgra;
        }

        private static byte Clamp(int value)
        {
            // Out-of-range values saturate rather than wrap: -20 becomes 0 and 534 becomes 255.
            return (byte)(value < 0 ? 0 : (value > 255 ? 255 : value));
        }
    }
}
