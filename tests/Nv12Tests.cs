using MirrorDesk.Video;
using Xunit;

namespace MirrorDesk.Tests;

public class Nv12Tests
{
    [Fact]
    public void ConvertsLimitedRangeAndReadsChromaAfterTheWholeSurface()
    {
        // A 4x4 picture in a surface of stride 6 and height 6: padding holds 0x77 everywhere, so
        // reading luma or chroma from the wrong place shows in the colours.
        const int stride = 6, surface = 6;
        var src = Enumerable.Repeat((byte)0x77, stride * surface * 3 / 2).ToArray();
        byte[] luma = { 235, 16, 16, 235 };      // per 2x2 block: top left, top right, bottom left, bottom right
        byte[] chroma = { 128, 128, 0, 255 };    // U = V in each block
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
                src[y * stride + x] = luma[y / 2 * 2 + x / 2];
        for (int row = 0; row < 2; row++)
            for (int x = 0; x < 4; x++)
                src[stride * surface + row * stride + x] = chroma[row * 2 + x / 2];

        var dst = new byte[4 * 4 * 4];
        Nv12.ToBgra(src, stride, surface, 4, 4, dst);

        byte[] Px(int x, int y) => dst.AsSpan((y * 4 + x) * 4, 4).ToArray();
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Px(1, 1));  // white: Y 235
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Px(2, 0));        // black: Y 16
        Assert.Equal(new byte[] { 0, 96, 0, 255 }, Px(0, 3));       // U = V = 0: blue and red clamp at 0
        Assert.Equal(new byte[] { 255, 160, 255, 255 }, Px(3, 2));  // U = V = 255: blue and red clamp at 255
    }
}
