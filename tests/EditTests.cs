using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvacPlan;
using Xunit;

/// <summary>Правка (J11).</summary>
public class EditTests
{
    /// <summary>
    /// Builds filled rectangles from x,y,w,h quadruples. Any incomplete tail is dropped.
    /// </summary>
    static TestCanvas WithRects(params float[] xywh)
    {
        var d = new PlanDocument();
        for (int i = 0; i + 3 < xywh.Length; i += 4)
            d.Shapes.Add(new RectShape(new RectangleF(xywh[i], xywh[i + 1], xywh[i + 2], xywh[i + 3])) { Filled = true });
        return new TestCanvas(d);
    }

    [Fact]
    public void SelectsByClickWindowCrossingAndType()
    {
        var c = WithRects(10, 10, 20, 20, 50, 10, 20, 20);
        var s = c.Doc.Shapes;
        c.ClickAt(15, 15);
        Assert.Same(s[0], Assert.Single(c.Selection));
        c.Drag(5, 5, 60, 40);                                  // слева направо — только целиком внутри
        Assert.Same(s[0], Assert.Single(c.Selection));
        c.Drag(60, 40, 5, 5);                                  // справа налево — пересечение
        Assert.Equal(2, c.Selection.Count);
        c.Doc.Shapes.Add(new TextShape());
        c.SelectWhere(x => x is RectShape);
        Assert.Equal(2, c.Selection.Count);
        c.SelectAll();
        Assert.Equal(3, c.Selection.Count);
    }

    [Fact]
    public void MoveSnapsToGridAndToNeighbourEdges()
    {
        var c = WithRects(10, 10, 20, 20, 60, 50, 20, 20);
        c.GridSnap = true; c.SmartGuides = false;
        // The left edge moves from 10 to 17.5 and the 1 mm grid snaps it to 18.
        c.Drag(15, 15, 22.5f, 15);
        Assert.Equal(new RectangleF(18, 10, 20, 20), c.Doc.Shapes[0].GetBounds());   // шаг сетки 1 мм
        c.GridSnap = false; c.SmartGuides = true;
        // A shift of 41 would put the left edge at 59; the neighbour's edge at 60 pulls it there.
        c.Drag(20, 15, 61, 15);                                // левый край почти у левого края соседа
        Assert.Equal(60f, c.Doc.Shapes[0].GetBounds().Left);
    }

    [Fact]
    public void GripsArrowsRotateAndDelete()
    {
        var d = new PlanDocument();
        d.Shapes.Add(new LineShape(new PointF(10, 10), new PointF(50, 10)));
        var c = new TestCanvas(d);
        var l = (LineShape)d.Shapes[0];
        // The click selects the line so its grips appear. Dragging the end grip moves only that
        // end.
        c.ClickAt(30, 10);
        c.Drag(50, 10, 70, 30);                                // конечная точка за захват
        Assert.Equal(new PointF(70, 30), new PointF(l.X2, l.Y2));
        // Right moves by 1 and Shift+Down by 10: (10; 10) becomes (11; 20) and (70; 30) becomes
        // (71; 40).
        c.Key(Keys.Right, Keys.Down | Keys.Shift);
        Assert.Equal(new PointF(11, 20), new PointF(l.X1, l.Y1));
        // Rotating about (41; 30) maps offset (dx; dy) to (−dy; dx). For example, (71; 40) has
        // offset (30; 10) and maps to (31; 60).
        c.Key(Keys.R);                                         // поворот на 90° вокруг центра (41; 30)
        Assert.Equal(new[] { 31f, 60f, 51f, 0f }, new[] { l.X2, l.Y2, l.X1, l.Y1 }.Select(v => (float)System.Math.Round(v, 3)));
        c.Key(Keys.Delete);
        Assert.Empty(d.Shapes);
    }

    [Fact]
    public void ClipboardDuplicateUndoRedo()
    {
        var c = WithRects(10, 10, 20, 20);
        c.ClickAt(15, 15);
        c.CopySelection();
        c.PasteClipboard();
        Assert.Equal(ToolKind.Paste, c.Tool);
        // The 20×20 copy is centred on (100; 100), giving a top-left of (90; 90).
        c.ClickAt(100, 100);                                   // центр вставки — в точке щелчка
        Assert.Equal(new RectangleF(90, 90, 20, 20), c.Doc.Shapes[1].GetBounds());
        c.Duplicate();                                         // копия со сдвигом 5 шагов сетки
        Assert.Equal(new RectangleF(95, 95, 20, 20), c.Doc.Shapes[2].GetBounds());
        // Cut removes the duplicate. The first undo restores it and the second removes the
        // duplicate again, and Redo brings it back.
        c.CutSelection();
        Assert.Equal(2, c.Doc.Shapes.Count);
        c.Undo(); c.Undo();
        Assert.Equal(2, c.Doc.Shapes.Count);
        c.Redo();
        Assert.Equal(3, c.Doc.Shapes.Count);
        // The paste created a new object, not another reference to the original.
        Assert.NotSame(c.Doc.Shapes[0], c.Doc.Shapes[1]);
    }

    [Fact]
    public void GroupUngroupLegendAndOrder()
    {
        var c = WithRects(10, 10, 20, 20, 50, 10, 20, 20, 90, 10, 20, 20);
        var a = c.Doc.Shapes[0];
        c.Selection.AddRange(c.Doc.Shapes.Take(2));
        c.Group();
        var g = Assert.IsType<GroupShape>(c.Doc.Shapes[0]);
        Assert.Equal(2, g.Children.Count);
        c.Ungroup();
        Assert.Equal(3, c.Doc.Shapes.Count);
        // Ungroup puts the original object back at its old index.
        Assert.Same(a, c.Doc.Shapes[0]);
        c.Selection.Clear(); c.Selection.Add(a);
        c.BringSelectionToFront();
        Assert.Same(a, c.Doc.Shapes.Last());
        c.SendSelectionToBack();
        Assert.Same(a, c.Doc.Shapes[0]);
        // The F04 sign makes the exploded legend contain "Огнетушитель".
        c.Doc.Shapes.Add(new SignShape { Code = "F04" });
        c.Doc.Shapes.Add(new LegendShape { X = 200, Y = 100 });
        c.Selection.Clear(); c.Selection.Add(c.Doc.Shapes.Last());
        c.Ungroup();                                           // легенда распадается на фигуры
        Assert.Contains(c.Doc.Shapes, s => s is TextShape t && t.Text == "Огнетушитель");
        Assert.DoesNotContain(c.Doc.Shapes, s => s is LegendShape);
    }

    [Fact]
    public void AlignToSelectionOrPageAndDistribute()
    {
        var c = WithRects(10, 10, 20, 20, 50, 30, 20, 20, 140, 20, 20, 20);
        var s = c.Doc.Shapes;
        c.Selection.AddRange(s.Take(2));
        // With two objects selected, distribute refuses and only sets the hint.
        c.DistributeSelection(true);
        Assert.Equal("Для распределения выделите не менее трёх объектов.", c.LastHint);
        c.AlignSelection(AlignMode.Top);
        Assert.Equal(10f, s[1].GetBounds().Top);
        c.Selection.Add(s[2]);
        c.DistributeSelection(true);
        // The outer rectangles leave 110 units between them. Minus the middle width of 20, that
        // gives gaps of 45 each, so the middle left edge is 30 + 45 = 75.
        Assert.Equal(75f, s[1].GetBounds().Left);              // промежутки по 45 мм
        c.Selection.Clear(); c.Selection.Add(s[2]);
        // With a single object selected, alignment is to the sheet edge.
        c.AlignSelection(AlignMode.Right);                     // один объект — по листу
        Assert.Equal(c.Doc.PageWidth, s[2].GetBounds().Right);
    }

    [Fact]
    public void DoubleClickEditsText()
    {
        var d = new PlanDocument();
        d.Shapes.Add(new TextShape { X = 20, Y = 20, Text = "Каб. 1" });
        var c = new TestCanvas(d);
        Dialog.Answer("Каб. 2");
        c.DoubleClickAt(22, 21);
        Assert.Equal("Каб. 2", ((TextShape)d.Shapes[0]).Text);
        // The text edit made by double-click must be undoable.
        Assert.True(c.CanUndo);
    }
}
