using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using EvacPlan;
using Xunit;

/// <summary>Строительные элементы (J6), пути (J7), знаки (J8), растровая подложка (J5).</summary>
public class BuildingTests
{
    /// <summary>
    /// Builds a document holding one wall from x,y pairs. A trailing unpaired value is dropped.
    /// Thickness 2.5 is in drawing units, which is 0.25 m at 1:100.
    /// </summary>
    static PlanDocument WithWall(params float[] xy)
    {
        var d = new PlanDocument();
        var w = new WallShape { Thickness = 2.5f };
        for (int i = 0; i + 1 < xy.Length; i += 2) w.Points.Add(new PointF(xy[i], xy[i + 1]));
        d.Shapes.Add(w);
        return d;
    }

    [Fact]
    public void WallTakesTypedLengthInMetres()
    {
        var c = new TestCanvas();
        c.SetTool(ToolKind.Wall);
        // The hover sets the direction of the typed segment, here along +X.
        c.ClickAt(100, 100); c.Hover(150, 100);
        // "3" is typed in metres. At 1:100 that is 30 units, so the end lands at (130; 100). The
        // first Enter fixes the segment and the second ends the wall.
        c.Key(Keys.D3, Keys.Enter, Keys.Enter);
        var w = Assert.IsType<WallShape>(Assert.Single(c.Doc.Shapes));
        Assert.Equal(new[] { new PointF(100, 100), new PointF(130, 100) }, w.Points);
        Assert.Equal(2.5f, w.Thickness);                       // 0,25 м при 1:100
    }

    [Fact]
    public void WallKeysDropPointsAndCancel()
    {
        var c = new TestCanvas();
        // 0.12 m at 1:100 gives 1.2 units of thickness, as checked below.
        c.WallThicknessM = 0.12f;                              // перегородка из дерева шаблонов
        c.SetTool(ToolKind.Wall);
        c.ClickAt(10, 10); c.ClickAt(50, 10); c.ClickAt(50, 40);
        // Backspace drops the last clicked point (50; 40), so two points remain.
        c.Key(Keys.Back, Keys.Enter);
        var w = Assert.IsType<WallShape>(Assert.Single(c.Doc.Shapes));
        Assert.Equal(2, w.Points.Count);
        Assert.Equal(1.2f, w.Thickness, 3);
        // Escape discards the wall in progress, so the Enter after it adds nothing.
        c.ClickAt(10, 80); c.ClickAt(50, 80); c.Key(Keys.Escape, Keys.Enter);
        Assert.Single(c.Doc.Shapes);
    }

    [Fact]
    public void WallPointsSnapToExistingEndsAndOrtho()
    {
        var c = new TestCanvas(WithWall(50, 50, 100, 50));
        c.SetTool(ToolKind.Wall);
        // (49; 51) lies near the end (50; 50) of the existing wall and snaps onto it.
        c.ClickAt(10, 10); c.ClickAt(49, 51);                  // рядом с концом стены — точно в него
        c.Key(Keys.F8);                                        // орто
        // Ortho forces the segment from (50; 50) to be vertical, so (53; 90) becomes (50; 90).
        c.ClickAt(53, 90);
        c.Key(Keys.Enter);
        // Index 1, because the wall from WithWall sits at index 0.
        Assert.Equal(new[] { new PointF(10, 10), new PointF(50, 50), new PointF(50, 90) }, ((WallShape)c.Doc.Shapes[1]).Points);
    }

    [Fact]
    public void DoorAndWindowSnapOntoNearestWall()
    {
        var c = new TestCanvas(WithWall(50, 20, 50, 120));
        c.DoorWidthM = 1.2f;
        c.SetTool(ToolKind.Door);
        // The wall runs along x = 50, so the click projects to (50; 60) and takes the wall's angle
        // of 90. A width of 1.2 m becomes 12 units.
        c.ClickAt(52, 60);
        var d = Assert.IsType<DoorShape>(c.Doc.Shapes.Last());
        Assert.Equal(new PointF(50, 60), new PointF(d.X, d.Y));
        Assert.Equal(90f, d.Angle);
        Assert.Equal(12f, d.Width, 3);
        Assert.Equal(2.8f, d.WallThickness, 3);
        c.SetTool(ToolKind.Window);
        // R turns the opening a further 90 on top of the wall's 90, giving 180. The turn stays in
        // effect for later clicks.
        c.Key(Keys.R);                                         // R поворачивает вставляемый проём
        c.ClickAt(48, 100);
        var w = Assert.IsType<WindowShape>(c.Doc.Shapes.Last());
        Assert.Equal(50f, w.X);
        Assert.Equal(180f, w.Angle);
        // With no wall nearby, only the R turn applies, giving 90.
        c.ClickAt(200, 100);                                   // вдали от стен — один поворот R
        Assert.Equal(90f, Assert.IsType<WindowShape>(c.Doc.Shapes.Last()).Angle);
        // The two undos remove both windows and leave the door last.
        c.Undo(); c.Undo();
        Assert.IsType<DoorShape>(c.Doc.Shapes.Last());
    }

    [Fact]
    public void StairsSpanTwoCorners()
    {
        var c = new TestCanvas();
        c.SetTool(ToolKind.Stairs);
        // Opposite corners are given. The centre is (106; 118), the 36 span runs along Y so the
        // angle is 90, and the bounds equal the spanned rectangle.
        c.ClickAt(100, 100); c.ClickAt(112, 136);
        var s = Assert.IsType<StairsShape>(Assert.Single(c.Doc.Shapes));
        Assert.Equal(new PointF(106, 118), new PointF(s.X, s.Y));
        Assert.Equal(36f, s.Length); Assert.Equal(12f, s.Width); Assert.Equal(90f, s.Angle);
        Assert.Equal(new RectangleF(100, 100, 12, 36), s.GetBounds());
    }

    /// <summary>
    /// Returns 1 or 0 so that sums count green pixels. A pixel counts when G &gt; 100 and R &lt;
    /// 100.
    /// </summary>
    static int Green(Bitmap b, PointF p) { Color c = b.GetPixel((int)p.X, (int)p.Y); return c.G > 100 && c.R < 100 ? 1 : 0; }

    [Fact]
    public void PathsHaveArrowsAndReserveIsDashed()
    {
        var c = new TestCanvas();
        c.SetTool(ToolKind.PathMain); c.ClickAt(20, 20); c.ClickAt(120, 20); c.Key(Keys.Enter);
        c.SetTool(ToolKind.PathReserve); c.ClickAt(20, 60); c.ClickAt(120, 60); c.Key(Keys.Enter);
        var paths = c.Doc.Shapes.Cast<PathShape>().ToList();
        Assert.Equal(new[] { false, true }, paths.Select(p => p.Reserve));
        c.SetTool(ToolKind.Select);
        Bitmap bmp = c.PaintToBitmap();
        // Range(25, 80) samples x = 25..104. A solid main path gives all 80 pixels; the dashed
        // reserve path must fall between 20 and 70.
        int main = Enumerable.Range(25, 80).Sum(x => Green(bmp, c.W2S(new PointF(x, 20))));
        int reserve = Enumerable.Range(25, 80).Sum(x => Green(bmp, c.W2S(new PointF(x, 60))));
        Assert.Equal(80, main);
        Assert.InRange(reserve, 20, 70);
        // 0.6 units off the line, only the arrowhead near x = 118 is green and the middle of the
        // line is not.
        Assert.Equal(1, Green(bmp, c.W2S(new PointF(118, 20.6f))));   // остриё стрелки шире линии
        Assert.Equal(0, Green(bmp, c.W2S(new PointF(60, 20.6f))));
    }

    [Fact]
    public void SignToolPlacesChosenCodeAndLegendListsWhatIsUsed()
    {
        var c = new TestCanvas();
        c.SignCode = "F04";
        c.SetTool(ToolKind.Sign);
        // R before the click places the sign at rotation 90.
        c.Key(Keys.R);
        c.ClickAt(30, 40);
        var s = Assert.IsType<SignShape>(Assert.Single(c.Doc.Shapes));
        Assert.Equal(("F04", 30f, 40f, 90f), (s.Code, s.X, s.Y, s.Rotation));
        c.SetTool(ToolKind.PathReserve); c.ClickAt(60, 60); c.ClickAt(90, 60); c.Key(Keys.Enter);
        // The first text is skipped. The reserve path is listed before the extinguisher even
        // though the sign was placed first.
        var names = new LegendShape().Explode().OfType<TextShape>().Select(t => t.Text).Skip(1);
        Assert.Equal(new[] { "Запасной путь эвакуации", "Огнетушитель" }, names);
        // The Code converter allows only SignLib codes, offered in library order.
        var code = System.ComponentModel.TypeDescriptor.GetProperties(s)["Code"].Converter;
        Assert.True(code.GetStandardValuesExclusive());
        Assert.Equal(SignLib.All.Select(d => d.Code), code.GetStandardValues().Cast<string>());
    }

    [Fact]
    public void RasterUnderlayByTwoCornersKeepsProportionsAndLocks()
    {
        var c = new TestCanvas();
        using (var bmp = new Bitmap(40, 20))
        using (var ms = new MemoryStream())
        {
            // A black fill makes the underlay stand out from the white canvas in the screenshot.
            using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.Black);   // тёмный скан
            bmp.Save(ms, ImageFormat.Png); c.PendingImage = ms.ToArray();
        }
        c.PendingImageSize = new Size(40, 20);
        c.SetTool(ToolKind.Image);
        // The second click fixes only the width of 100. The height follows the 40:20 image, giving
        // 50 and not 20.
        c.ClickAt(10, 10); c.ClickAt(110, 30);
        var im = Assert.IsType<ImageShape>(Assert.Single(c.Doc.Shapes));
        Assert.Equal(new RectangleF(10, 10, 100, 50), im.GetBounds());
        // After placement the tool returns to Select with the new image selected.
        Assert.Equal(ToolKind.Select, c.Tool);
        Assert.Same(im, Assert.Single(c.Selection));
        Assert.NotNull(im.Img);
        using (Bitmap shot = c.PaintToBitmap())
        {
            PointF a = c.W2S(new PointF(10, 10)), b = c.W2S(new PointF(110, 60));
            Assert.True(shot.GetPixel((int)(a.X + b.X) / 2, (int)(a.Y + b.Y) / 2).GetBrightness() < 0.6f);   // рисунок — в своей рамке
            // Screen pixel (20; 20) is bright, so the image is not drawn in raw screen
            // coordinates.
            Assert.True(shot.GetPixel(20, 20).GetBrightness() > 0.9f);            // а не без учёта масштаба и сдвига
        }
        // A locked image ignores clicks, select-all, window selection and Move, so X stays 10.
        im.Locked = true;
        c.Selection.Clear();
        c.ClickAt(50, 30);
        c.SelectAll();
        c.Drag(5, 5, 130, 70);
        Assert.Empty(c.Selection);
        im.Move(5, 5);
        Assert.Equal(10f, im.X);
    }
}
