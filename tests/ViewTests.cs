/*
 * Covers layer visibility and locking, page size versus paper format, function-key toggles, zoom
 * and pan, monochrome and dark-background painting, and the demo watermark. All of it runs through
 * TestCanvas and pixel reads. Most tests use a 40 × 40 mm red filled rectangle at (20, 20) on the
 * walls layer, whose centre is (40, 40) mm.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvacPlan;
using Xunit;

/// <summary>Слои и свойства листа (J14), вид (J15), водяной знак демо-версии (J16).</summary>
public class ViewTests
{
    /// <summary>
    /// The box spans 20 to 60 mm on both axes.
    /// </summary>
    static TestCanvas WithRedBox()
    {
        var d = new PlanDocument();
        d.Shapes.Add(new RectShape(new RectangleF(20, 20, 40, 40)) { Filled = true, FillColor = Color.Red, Layer = LayerNames.Walls });
        return new TestCanvas(d);
    }

    [Fact]
    public void HiddenOrLockedLayerKeepsShapesFromPaintHitAndSelection()
    {
        var c = WithRedBox();
        PointF mid = c.W2S(new PointF(40, 40));
        LayerInfo walls = c.Doc.GetLayer(LayerNames.Walls);
        walls.Visible = false;
        // A hidden layer is not painted, so the centre pixel stays white; clicking and select-all
        // must then pick nothing.
        Assert.Equal(Color.White.ToArgb(), c.PaintToBitmap().GetPixel((int)mid.X, (int)mid.Y).ToArgb());
        c.ClickAt(40, 40); c.SelectAll();
        Assert.Empty(c.Selection);
        walls.Visible = true; walls.Locked = true;
        Assert.Equal(Color.Red.ToArgb(), c.PaintToBitmap().GetPixel((int)mid.X, (int)mid.Y).ToArgb());
        // A locked layer is still painted but ignores a click, select-all and a window drag from
        // (10, 10) to (70, 70) that fully encloses the box.
        c.ClickAt(40, 40); c.SelectAll(); c.Drag(10, 10, 70, 70);
        Assert.Empty(c.Selection);
        Assert.Same(c.Doc.GetLayer("Новый слой"), c.Doc.Layers.Last());   // новый слой появляется по имени
    }

    [Fact]
    public void SheetFormatFollowsPageSizeBothWays()
    {
        var d = new PlanDocument();
        Assert.Equal(PaperFormat.A3_альбомный, d.Format);
        d.Format = PaperFormat.A4_книжный;
        Assert.Equal(new SizeF(210, 297), new SizeF(d.PageWidth, d.PageHeight));
        d.PageWidth = 594; d.PageHeight = 420;
        // 594 × 420 mm matches A2 landscape, so the format is recognised from the size; changing
        // only the width to 500 matches no size and gives Произвольный.
        Assert.Equal(PaperFormat.A2_альбомный, d.Format);
        d.PageWidth = 500;
        Assert.Equal(PaperFormat.Произвольный, d.Format);
        // Choosing Произвольный keeps the current page size instead of resetting it.
        d.Format = PaperFormat.Произвольный;
        Assert.Equal(500f, d.PageWidth);
    }

    [Fact]
    public void KeysToggleDrawingAids()
    {
        var c = new TestCanvas();
        bool[] before = { c.OSnap, c.SmartGuides, c.ShowGrid, c.Ortho, c.GridSnap, c.Tracking };
        // Each key flips one flag, in the listed order: F3 OSnap, F6 SmartGuides, F7 ShowGrid, F8
        // Ortho, F9 GridSnap, F11 Tracking.
        c.Key(Keys.F3, Keys.F6, Keys.F7, Keys.F8, Keys.F9, Keys.F11);
        Assert.Equal(before.Select(b => !b), new[] { c.OSnap, c.SmartGuides, c.ShowGrid, c.Ortho, c.GridSnap, c.Tracking });
    }

    [Fact]
    public void ZoomKeepsPointUnderCursorPanAndFit()
    {
        var c = WithRedBox();
        var at = new PointF(400, 300);
        PointF w = c.S2W(at);
        c.ZoomAt(1.2f, at);
        // Zoom is multiplied: 4 × 1.2 = 4.8, while the world point under the cursor stays put to
        // three decimals.
        Assert.Equal(4.8f, c.Zoom, 3);
        Assert.Equal(w.X, c.S2W(at).X, 3); Assert.Equal(w.Y, c.S2W(at).Y, 3);
        // Down and Up take millimetres, so the middle-button drag moves the view by 10 mm and the
        // point under the fixed screen position shifts by −10 mm.
        c.Down(100, 100, MouseButtons.Middle);
        c.Hover(110, 100);                                     // перетаскивание средней кнопкой
        c.Up(110, 100);
        Assert.Equal(w.X - 10, c.S2W(at).X, 2);
        c.Selection.Add(c.Doc.Shapes[0]);
        c.ZoomSelection();
        // ZoomSelection centres the box centre on the 1700 × 1200 canvas, at (850, 600).
        Assert.Equal(new PointF(850, 600), c.W2S(new PointF(40, 40)));
        c.FitAll();
        // The default A3 landscape sheet is 297 mm high: (1200 − 40) / 297 ≈ 3.906 px per mm.
        Assert.Equal((1200 - 40) / 297f, c.Zoom, 3);             // по высоте листа
    }

    [Fact]
    public void BlackAndWhiteAndDarkBackground()
    {
        var c = WithRedBox();
        PointF mid = c.W2S(new PointF(40, 40)), blank = c.W2S(new PointF(200, 150));
        c.Mono = true;
        Assert.Equal(Color.Black.ToArgb(), c.PaintToBitmap().GetPixel((int)mid.X, (int)mid.Y).ToArgb());
        c.Mono = false; c.DarkBg = true;
        Assert.Equal(Color.Black.ToArgb(), c.PaintToBitmap().GetPixel((int)blank.X, (int)blank.Y).ToArgb());
    }

    [Fact]
    public void CanvasCarriesDemoWatermark()
    {
        // The document is empty, so any reddish pixels come from the watermark.
        Bitmap bmp = new TestCanvas().PaintToBitmap();
        int pink = 0;
        // Every third pixel in each direction is sampled, about 567 × 400 samples; a pixel counts
        // when its red exceeds its green by more than 20.
        for (int x = 0; x < bmp.Width; x += 3)
            for (int y = 0; y < bmp.Height; y += 3) { Color p = bmp.GetPixel(x, y); if (p.R > p.G + 20) pink++; }
        Assert.True(pink > 500);
    }
}
