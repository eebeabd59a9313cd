using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using EvacPlan;
using Xunit;

/// <summary>Рисование (J9) и измерение (J10).</summary>
public class DrawTests
{
    [Fact]
    public void DrawingToolsBuildTheirShapes()
    {
        var c = new TestCanvas();
        c.SetTool(ToolKind.Line); c.ClickAt(10, 10); c.ClickAt(40, 10);
        c.SetTool(ToolKind.Polyline); c.ClickAt(10, 30); c.ClickAt(40, 30); c.ClickAt(40, 60); c.Key(System.Windows.Forms.Keys.Enter);
        // The rectangle starts from its bottom-right corner and is normalised to (100; 70; 20;
        // 10).
        c.SetTool(ToolKind.Rect); c.ClickAt(120, 80); c.ClickAt(100, 70);     // от правого нижнего угла
        c.SetTool(ToolKind.Ellipse); c.ClickAt(150, 70); c.ClickAt(170, 90);
        c.SetTool(ToolKind.Dimension); c.ClickAt(200, 10); c.ClickAt(200, 40);
        var s = c.Doc.Shapes;
        Assert.Equal(new[] { typeof(LineShape), typeof(PolylineShape), typeof(RectShape), typeof(EllipseShape), typeof(DimensionShape) },
                     s.Select(x => x.GetType()));
        Assert.Equal(3, ((PolylineShape)s[1]).Points.Count);
        Assert.Equal(new RectangleF(100, 70, 20, 10), s[2].GetBounds());
        // The culture is set before the label is read. 30 units at 1:100 gives "3,00" with a
        // comma.
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
        Assert.Equal("3,00", ((DimensionShape)s[4]).Label);
    }

    [Fact]
    public void TextToolAsksAndEmptyAnswerAddsNothing()
    {
        var c = new TestCanvas();
        c.SetTool(ToolKind.Text);
        // Dialog.Answer supplies the reply to the next prompt. An empty reply adds no text.
        Dialog.Answer("Каб. 101");
        c.ClickAt(50, 60);
        var t = Assert.IsType<TextShape>(Assert.Single(c.Doc.Shapes));
        Assert.Equal("Каб. 101", t.Text);
        Assert.Equal(new PointF(50, 60), new PointF(t.X, t.Y));
        Dialog.Answer("");
        c.ClickAt(80, 60);
        Assert.Single(c.Doc.Shapes);
    }

    [Fact]
    public void MeasuresDistanceAndAreaInMetresWithoutAddingShapes()
    {
        Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("ru-RU");
        var c = new TestCanvas();
        // ΔX is 30 and ΔY is 40 units, which is 3 m and 4 m at 1:100, so the distance is 5 m.
        c.SetTool(ToolKind.MeasureDist); c.ClickAt(10, 10); c.ClickAt(40, 50);
        Assert.Equal("Расстояние: 5,00 м   ΔX: 3,00 м   ΔY: 4,00 м", c.LastHint);
        c.SetTool(ToolKind.MeasureArea);
        // A 100×50 rectangle is 10×5 m, giving an area of 50 m² and a perimeter of 30 m. Enter
        // closes the polygon.
        c.ClickAt(10, 10); c.ClickAt(110, 10); c.ClickAt(110, 60); c.ClickAt(10, 60);
        c.Key(System.Windows.Forms.Keys.Enter);
        Assert.Equal("Площадь: 50,00 м²   Периметр: 30,00 м", c.LastHint);
        // Measuring only sets the hint and adds no shapes.
        Assert.Empty(c.Doc.Shapes);
    }
}
