/*
 * Test double for the plan canvas that turns sheet-millimetre coordinates into synthetic mouse and
 * key events and paints into an off-screen bitmap. A helper also answers the next modal dialog.
 * Every pointer helper goes through At, so each input lands where the current Zoom and Pan place
 * that millimetre point. Parallel test runs are disabled for the whole assembly because tests
 * change process-wide state such as environment variables and Application.Idle handlers.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EvacPlan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Полотно с доступом к его обработчикам мыши, клавиш и отрисовки; точки — в мм листа.</summary>
class TestCanvas : PlanCanvas
{
    /// <summary>
    /// Latest text raised through the Hint event; null until one is raised.
    /// </summary>
    public string LastHint;

    /// <summary>Масштаб 4 пикселя на мм от левого верхнего угла листа: целые мм попадают в пиксели точно.</summary>
    public TestCanvas(PlanDocument d)
    {
        // The size is fixed so pixel checks and fit-to-window results are reproducible; view
        // settings are applied after the document is set.
        Width = 1700; Height = 1200; SetDocument(d);
        Zoom = 4f; Pan = PointF.Empty;
        Hint += h => LastHint = h;
    }
    public TestCanvas() : this(new PlanDocument()) { }

    MouseEventArgs At(float x, float y, MouseButtons b)
    {
        // MouseEventArgs takes whole pixels, so the converted point is rounded; at the initial
        // zoom of 4, 40 mm becomes 160 px from the sheet corner.
        Point p = Point.Round(W2S(new PointF(x, y)));
        return new MouseEventArgs(b, 1, p.X, p.Y, 0);
    }
    public void Down(float x, float y, MouseButtons b = MouseButtons.Left) { OnMouseDown(At(x, y, b)); }
    public void Up(float x, float y) { OnMouseUp(At(x, y, MouseButtons.Left)); }
    public void Hover(float x, float y) { OnMouseMove(At(x, y, MouseButtons.None)); }
    public void ClickAt(float x, float y, MouseButtons b = MouseButtons.Left) { Down(x, y, b); Up(x, y); }
    public void Drag(float x0, float y0, float x1, float y1)
    {
        Down(x0, y0);
        // Sends a move at the halfway point and then one at the end with the left button held,
        // before releasing.
        OnMouseMove(At(x0 + (x1 - x0) / 2, y0 + (y1 - y0) / 2, MouseButtons.Left));
        OnMouseMove(At(x1, y1, MouseButtons.Left));
        Up(x1, y1);
    }
    public void DoubleClickAt(float x, float y) { OnMouseDoubleClick(At(x, y, MouseButtons.Left)); }
    /// <summary>
    /// Only KeyDown is raised, one per key, in the given order.
    /// </summary>
    public void Key(params Keys[] keys) { foreach (Keys k in keys) OnKeyDown(new KeyEventArgs(k)); }

    public Bitmap PaintToBitmap()
    {
        // The caller owns the returned bitmap.
        Bitmap bmp = new Bitmap(Width, Height);
        using (Graphics g = Graphics.FromImage(bmp)) OnPaint(new PaintEventArgs(g, ClientRectangle));
        return bmp;
    }
}

static class Dialog
{
    /// <summary>Ответить на следующий модальный диалог: вписать текст в его поле и нажать OK.</summary>
    public static void Answer(string text)
    {
        // Declared before assignment so the lambda can remove itself from Idle.
        EventHandler h = null;
        h = (s, e) =>
        {
            Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal);
            // No modal form is open yet, so the handler waits for the next idle.
            if (f == null) return;
            // Unsubscribing first means each call answers only one dialog; the call has to come
            // before the dialog opens.
            Application.Idle -= h;
            // Only text boxes placed directly on the form are filled, not ones nested inside
            // containers.
            foreach (TextBox t in f.Controls.OfType<TextBox>()) t.Text = text;
            f.DialogResult = DialogResult.OK;
        };
        Application.Idle += h;
    }
}
