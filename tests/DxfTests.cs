using System;
using System.Drawing;
using System.IO;
using System.Linq;
using EvacPlan;
using Xunit;

/// <summary>Подложка DXF (J3).</summary>
public class DxfTests
{
    /// <summary>
    /// Writes the code/value pairs one per CRLF line to a temp file. The caller deletes it.
    /// </summary>
    static string Dxf(params string[] pairs)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dxf");
        File.WriteAllText(path, string.Join("\r\n", pairs) + "\r\n");
        return path;
    }

    [Fact]
    public void ImportFitsAllEntitiesIntoAreaAsUnderlayGroup()
    {
        // The DOOR block is drawn only through the INSERT entity.
        string path = Dxf(
            "0", "SECTION", "2", "HEADER", "9", "$ACADVER", "1", "AC1009", "0", "ENDSEC",
            "0", "SECTION", "2", "BLOCKS",
            "0", "BLOCK", "8", "0", "2", "DOOR", "70", "0", "10", "0", "20", "0",
            "0", "LINE", "8", "0", "10", "0", "20", "0", "11", "10", "21", "0",
            "0", "ENDBLK", "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LWPOLYLINE", "8", "0", "90", "4", "70", "1", "10", "0", "20", "0", "10", "100", "20", "0", "10", "100", "20", "50", "10", "0", "20", "50",
            "0", "LINE", "8", "0", "10", "0", "20", "25", "11", "100", "21", "25",
            "0", "POLYLINE", "8", "0", "66", "1", "70", "0",
            "0", "VERTEX", "8", "0", "10", "60", "20", "5", "0", "VERTEX", "8", "0", "10", "70", "20", "5", "0", "VERTEX", "8", "0", "10", "70", "20", "15",
            "0", "SEQEND",
            "0", "ARC", "8", "0", "10", "80", "20", "40", "40", "5", "50", "0", "51", "90",
            "0", "CIRCLE", "8", "0", "10", "90", "20", "10", "40", "3",
            "0", "TEXT", "8", "0", "10", "5", "20", "40", "40", "2.5", "1", "Кабинет",
            "0", "MTEXT", "8", "0", "10", "5", "20", "30", "40", "2", "1", "{\\fArial;Строка 1\\PСтрока 2}",
            "0", "INSERT", "8", "0", "2", "DOOR", "10", "20", "20", "20", "41", "2", "42", "2",
            "0", "ENDSEC", "0", "EOF");
        // The 100×50 drawing extent is scaled by 2 into the 200×100 area with Y flipped: x' = 10 +
        // 2x and y' = 10 + 2(50 − y). For example, the vertex (70; 15) maps to (150; 80).
        GroupShape g = DxfImport.Import(path, new RectangleF(10, 10, 200, 100));
        File.Delete(path);
        Assert.Equal(LayerNames.Underlay, g.Layer);
        Assert.All(g.Children, s => Assert.Equal(LayerNames.Underlay, s.Layer));
        Assert.Equal(new RectangleF(10, 10, 200, 100), g.Children.OfType<PolylineShape>().First(p => p.Closed && p.Points.Count == 4).GetBounds());
        // вставка блока: отрезок 10 ед. при масштабе 2 из точки (20; 20), ось Y перевёрнута, масштаб листа 2 мм на ед.
        Assert.Contains(g.Children.OfType<LineShape>(), l => l.X1 == 50 && l.Y1 == 70 && l.X2 == 90 && l.Y2 == 70);
        Assert.Contains(g.Children.OfType<PolylineShape>(), p => p.Points.Count == 3 && p.Points[2] == new PointF(150, 80));
        // The arc and the circle are turned into polylines of more than 8 points.
        Assert.Equal(2, g.Children.OfType<PolylineShape>().Count(p => p.Points.Count > 8));   // дуга и окружность
        // MTEXT formatting codes are removed and \P becomes a newline.
        Assert.Equal(new[] { "Кабинет", "Строка 1\nСтрока 2" }, g.Children.OfType<TextShape>().Select(t => t.Text));
    }

    [Fact]
    public void ImportReadsCp1251Text()
    {
        string path = Dxf();
        // The file has no header and its text is CP1251-encoded, and the text must still be
        // decoded correctly.
        File.WriteAllBytes(path, System.Text.Encoding.GetEncoding(1251).GetBytes(
            "0\r\nSECTION\r\n2\r\nENTITIES\r\n0\r\nTEXT\r\n10\r\n0\r\n20\r\n0\r\n40\r\n2\r\n1\r\nЛестница\r\n0\r\nENDSEC\r\n0\r\nEOF\r\n"));
        GroupShape g = DxfImport.Import(path, new RectangleF(0, 0, 100, 100));
        File.Delete(path);
        Assert.Equal("Лестница", Assert.IsType<TextShape>(Assert.Single(g.Children)).Text);
    }

    [Fact]
    public void ImportWithoutSupportedEntitiesThrows()
    {
        // A file whose only entity is a POINT must raise an error and not return an empty group.
        string path = Dxf("0", "SECTION", "2", "ENTITIES", "0", "POINT", "8", "0", "10", "1", "20", "1", "0", "ENDSEC", "0", "EOF");
        var e = Assert.ThrowsAny<Exception>(() => DxfImport.Import(path, new RectangleF(0, 0, 100, 100)));
        File.Delete(path);
        Assert.StartsWith("В файле не найдено поддерживаемых объектов", e.Message);
    }
}
