/*
 * Converts an NV12 frame into 32-bit BGRA pixels with opaque alpha, spreading row pairs across at
 * most half the processor count and at least one thread.
 */
using System.Threading.Tasks;

namespace MirrorDesk.Video;

/// <summary>
/// NV12 → BGRA8 转换，按 BT.709 有限范围（Y 16–235）系数，8 位定点运算。
/// <paramref name="stride"/> 是源行跨度，UV 平面从 stride × surfaceHeight 处开始；目标行跨度为 w × 4。
/// 按行对（两行亮度共用一行色度）并行处理。
/// </summary>
public static class Nv12
{
    public static unsafe void ToBgra(ReadOnlySpan<byte> src, int stride, int surfaceHeight, int w, int h, byte[] dst)
    {
        fixed (byte* sp0 = &src.GetPinnableReference())
        fixed (byte* dp0 = dst)
        {
            // Fixed locals cannot be used inside a lambda, so the pinned pointers are copied;
            // Parallel.For returns only after every row pair finishes, so the buffers stay pinned
            // throughout.
            byte* sp = sp0;
            int uvOffset = stride * surfaceHeight;
            byte* dp = dp0;
            Parallel.For(0, h / 2, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) }, pair =>
            {
                for (int sub = 0; sub < 2; sub++)
                {
                    int y = pair * 2 + sub;
                    byte* yRow = sp + y * stride;
                    byte* uvRow = sp + uvOffset + pair * stride;
                    byte* d = dp + y * w * 4;
                    for (int x = 0; x < w; x++)
                    {
                        int yy = (yRow[x] - 16) * 298;
                        // x & ~1 selects the even column where U sits, with V in the next byte, so
                        // each UV pair serves two adjacent pixels.
                        int uu = uvRow[x & ~1] - 128;
                        int vv = uvRow[(x & ~1) + 1] - 128;
                        // For example, Y 235 with U = V = 128 gives yy = 219*298 = 65262 and b =
                        // (65262 + 128) >> 8 = 255, which is white, while Y 16 gives 0.
                        int b = yy + 541 * uu + 128 >> 8; // 709 Cb→B ≈ 2.112
                        int gn = yy - 55 * uu - 136 * vv + 128 >> 8;
                        int r = yy + 459 * vv + 128 >> 8; // 709 Cr→R ≈ 1.793
                        d[0] = (byte)(b < 0 ? 0 : b > 255 ? 255 : b);
                        d[1] = (byte)(gn < 0 ? 0 : gn > 255 ? 255 : gn);
                        d[2] = (byte)(r < 0 ? 0 : r > 255 ? 255 : r);
                        d[3] = 255;
                        d += 4;
                    }
                }
            });
        }
    }
}
