/*
 * Checks that FlatBar.Value clamps to the range 0 to 100, and that Palette.Lerp clamps t to 0 to 1
 * at both ends.
 */
using System.Drawing;
using Xunit;

public class DrawingTests
{
    [Fact]
    public void FlatBarClampsItsValue()
    {
        using (var bar = new FlatBar())
        {
            bar.Value = 150;
            Assert.Equal(100, bar.Value);
            bar.Value = -5;
            Assert.Equal(0, bar.Value);
            bar.Value = 37;
            Assert.Equal(37, bar.Value);
        }
    }

    [Fact]
    public void LerpClampsT()
    {
        Assert.Equal(Palette.Text.ToArgb(), Palette.Lerp(Palette.Bg0, Palette.Text, 2).ToArgb());
        Assert.Equal(Palette.Bg0.ToArgb(), Palette.Lerp(Palette.Bg0, Palette.Text, -1).ToArgb());
        // At t = 0.5 each channel lands halfway between the two colors. ToArgb compares only the
        // packed channel values, not how each Color was made.
        Assert.Equal(Color.FromArgb(122, 122, 125).ToArgb(), Palette.Lerp(Palette.Bg0, Palette.Text, 0.5).ToArgb());
    }
}
