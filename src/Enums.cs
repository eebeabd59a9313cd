/*
 * Declares the enumerations for the drawing tools, the alignment of selected shapes, the sheet
 * format and the text alignment. Only values are defined here, with no members or behavior.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EvacPlan
{
    /// <summary>Инструменты черчения.</summary>
    public enum ToolKind
    {
        Select, Line, Polyline, Wall, Rect, Ellipse, Text, Dimension,
        PathMain, PathReserve, Door, Window, Stairs, Sign, Image,
        MeasureDist, MeasureArea, Paste
    }

    /// <summary>Выравнивание выделенных фигур.</summary>
    public enum AlignMode { Left, CenterH, Right, Top, Middle, Bottom }

    /// <summary>Формат листа.</summary>
    public enum PaperFormat
    {
        Произвольный, A4_альбомный, A4_книжный, A3_альбомный, A3_книжный, A2_альбомный, A2_книжный
    }

    public enum TextAlign { Влево, По_центру, Вправо }
}
