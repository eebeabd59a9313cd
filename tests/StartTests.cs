/*
 * Paints the sample plan to a bitmap and checks the colour of chosen signs. It measures what share
 * of pixels inside each sign's screen box is green for evacuation signs and red for fire signs.
 */
using System;
using System.Drawing;
using System.Linq;
using EvacPlan;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Returns the percentage of pixels inside the box that match the predicate, truncated to an
    /// integer. It skips the left and top edge pixels and stops before the right and bottom ones,
    /// so a box from 10 to 20 samples columns 11 to 19. An empty box gives 0 instead of dividing by
    /// zero.
    /// </summary>
    static int Share(Bitmap bmp, RectangleF box, Func<Color, bool> f)
    {
        int n = 0, all = 0;
        for (int x = (int)box.Left + 1; x < (int)box.Right; x++)
            for (int y = (int)box.Top + 1; y < (int)box.Bottom; y++) { all++; if (f(bmp.GetPixel(x, y))) n++; }
        return all == 0 ? 0 : n * 100 / all;
    }

    [Fact]
    public void SamplePlanPaintsItsSignsInColour()
    {
        var canvas = new TestCanvas(SampleBuilder.Build());
        Bitmap bmp = canvas.PaintToBitmap();
        var signs = canvas.Doc.AllShapesDeep().OfType<SignShape>().ToList();
        Assert.All(signs, s => Assert.NotNull(SignLib.Get(s.Code)));
        foreach (SignShape s in signs.Where(s => s.Code == "E01-01" || s.Code == "E22" || s.Code == "F04" || s.Code == "F02"))
        {
            RectangleF b = s.GetBounds();
            // Sign bounds are in sheet millimetres, so both corners are converted to screen pixels
            // before sampling.
            PointF a = canvas.W2S(b.Location), c = canvas.W2S(new PointF(b.Right, b.Bottom));
            var box = RectangleF.FromLTRB(a.X, a.Y, c.X, c.Y);
            if (s.Code.StartsWith("E")) Assert.True(Share(bmp, box, p => p.G > 100 && p.R < 80) > 40, s.Code + " не зелёный");
            else Assert.True(Share(bmp, box, p => p.R > 150 && p.G < 90 && p.B < 90) > 40, s.Code + " не красный");
        }
    }
}
