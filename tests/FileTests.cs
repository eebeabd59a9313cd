/*
 * Round-trips a sample plan through XML and reloads it, checks that a truncated file fails to
 * load, and builds a full decoration kit for an A4 portrait sheet. It also drives the
 * application's own entry point with command-line switches. Those switch tests go through Main,
 * which invokes the program assembly's entry point by reflection, so failures arrive wrapped in
 * TargetInvocationException. Each test writes to a unique temporary path and deletes it
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using EvacPlan;
using Xunit;

/// <summary>Открытие плана (J2), новый план (J4), платные функции (J16), значок (J18), экспорт примера (J19).</summary>
public class FileTests
{
    /// <summary>
    /// A GUID in "N" format is 32 hex digits with no hyphens, so each call gives a fresh file name
    /// in the temp folder with the given extension.
    /// </summary>
    static string Temp(string ext) { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext); }

    [Fact]
    public void PlanFileComesBackWithShapesGroupsAndLayers()
    {
        PlanDocument doc = SampleBuilder.Build();
        doc.GetLayer("Эвакуационное освещение").Locked = true;
        string path = Temp(".evp");
        // Saves with a plain XmlSerializer instead of going through the document, so Load is
        // tested against the raw serialized form; a layer is locked first to check that the flag
        // survives.
        using (FileStream fs = File.Create(path)) new XmlSerializer(typeof(PlanDocument)).Serialize(fs, doc);
        PlanDocument back = PlanDocument.Load(path);
        File.Delete(path);
        Assert.Equal(doc.Shapes.Select(s => s.Kind), back.Shapes.Select(s => s.Kind));
        Assert.Equal(doc.Shapes.Select(s => s.GetBounds()), back.Shapes.Select(s => s.GetBounds()));
        // Compares the total child count across all groups, so losing or flattening group members
        // shows up here.
        Assert.Equal(doc.Shapes.OfType<GroupShape>().Sum(g => g.Count), back.Shapes.OfType<GroupShape>().Sum(g => g.Count));
        Assert.Equal(doc.Layers.Select(l => l.Name), back.Layers.Select(l => l.Name));   // без удвоения слоёв
        Assert.True(back.GetLayer("Эвакуационное освещение").Locked);
    }

    [Fact]
    public void BrokenPlanFileThrows()
    {
        string path = Temp(".evp");
        // Truncated XML with an unclosed element; ThrowsAny accepts any exception type, including
        // derived ones.
        File.WriteAllText(path, "<PlanDocument><Shapes><Shape");
        Assert.ThrowsAny<Exception>(() => PlanDocument.Load(path));
        File.Delete(path);
    }

    [Fact]
    public void NewPlanCarriesFullKitForItsSheet()
    {
        var d = new PlanDocument { Format = PaperFormat.A4_книжный };
        var kit = TemplateBuilder.FullKit(d);
        Assert.Equal(new[] { "Заголовок", "Утверждаю", "Телефоны", "Внимание", "Действия при пожаре", "Действия при аварии" },
                     kit.OfType<GroupShape>().Select(g => g.Name));
        var frame = kit.OfType<RectShape>().Single();
        // A4 portrait is 210 × 297 mm, so a frame at (5, 5) sized 200 × 287 leaves 5 mm on every
        // side: 5 + 200 = 205 = 210 − 5.
        Assert.Equal(new System.Drawing.RectangleF(5, 5, 200, 287), frame.GetBounds());
        Assert.Single(kit.OfType<LegendShape>());
        // RectangleF.Contains includes the left and top edges but not the right and bottom, so
        // each group's top-left corner must lie inside the frame.
        Assert.All(kit.OfType<GroupShape>(), g => Assert.True(frame.GetBounds().Contains(g.GetBounds().Location)));
    }

    static void Main(params string[] args)
    {
        // Forwards the arguments to the program's entry point; any exception it throws comes back
        // as TargetInvocationException.
        typeof(PlanDocument).Assembly.EntryPoint.Invoke(null, new object[] { args });
    }

    [Fact]
    public void MakeIconWritesFourPngImages()
    {
        string path = Temp(".ico");
        Main("--make-icon", path);
        byte[] b = File.ReadAllBytes(path);
        File.Delete(path);
        // ICO header: reserved 0, type 1 (icon) and image count 4, each as a little-endian 16-bit
        // value.
        Assert.Equal(new byte[] { 0, 0, 1, 0, 4, 0 }, b.Take(6));
        for (int i = 0; i < 4; i++)
        {
            // Directory entries are 16 bytes each after the 6-byte header, and their first byte is
            // the width, where 0 stands for 256, so sizes are expected in the order 256, 48, 32,
            // 16.
            int at = 6 + 16 * i;
            Assert.Equal(new[] { 0, 48, 32, 16 }[i], b[at]);
            // Bytes 12–15 of each entry hold the offset of the image data, which must start with
            // the PNG signature.
            int offset = BitConverter.ToInt32(b, at + 12);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, b.Skip(offset).Take(4));
        }
    }

    [Theory]
    [InlineData(".pdf"), InlineData(".dxf"), InlineData(".evp"), InlineData(".png")]
    public void RenderSampleIsBlockedAndWritesNothing(string ext)
    {
        string path = Temp(ext);
        var e = Assert.Throws<TargetInvocationException>(() => Main("--render-sample", path));
        Assert.IsType<InvalidOperationException>(e.InnerException);
        Assert.StartsWith("Демо-версия", e.InnerException.Message);
        // The blocked export must not leave even an empty file behind.
        Assert.False(File.Exists(path));
    }
}
