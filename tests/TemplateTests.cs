/*
 * Checks the contents of the built-in decoration blocks and the life cycle of user templates
 * stored as serialized plans in a per-user folder. The user-template test points XDG_CONFIG_HOME
 * at a fresh temporary folder, so listing, loading and deleting only see the files it wrote. The
 * variable is restored in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using EvacPlan;
using Xunit;

/// <summary>Блоки оформления (J12) и шаблоны пользователя (J13).</summary>
public class TemplateTests
{
    [Fact]
    public void DecorationBlocksHoldTheirParts()
    {
        var approve = TemplateBuilder.Approve("ООО «Ромашка»");
        // The approval block must carry a text line that includes the organisation name passed in.
        Assert.Contains(approve.Children.OfType<TextShape>(), t => t.Text.Contains("Руководитель ООО «Ромашка»"));
        var phones = TemplateBuilder.Phones();
        Assert.Equal(SignLib.Red, phones.Children.OfType<RectShape>().First().FillColor);
        // Only bold texts are compared: exactly two, in this order.
        Assert.Equal(new[] { "01", "112" }, phones.Children.OfType<TextShape>().Where(t => t.Bold).Select(t => t.Text));
        Assert.Equal(new[] { "F05", "E01-01", "F04" }, TemplateBuilder.ActionsFire().Children.OfType<SignShape>().Select(s => s.Code));
        Assert.Equal(new[] { "F05", "W09", "E01-02" }, TemplateBuilder.ActionsAccident().Children.OfType<SignShape>().Select(s => s.Code));
        Assert.All(TemplateBuilder.Attention().Children, s => Assert.Equal(LayerNames.Design, s.Layer));
        var header = TemplateBuilder.Header("Этаж 2");
        // After Move(100, 10) the title text's X is expected to be exactly 100.
        header.Move(100, 10);
        Assert.Equal(new[] { "ПЛАН ЭВАКУАЦИИ", "Этаж 2" }, header.Children.OfType<TextShape>().Select(t => t.Text));
        Assert.Equal(100f, header.Children.OfType<TextShape>().First().X);
    }

    [Fact]
    public void UserTemplatesAreListedLoadedAndDeleted()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // The variable is process-wide, which is why test parallelization is turned off for the
        // assembly.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            // UserDir must resolve under the redirected folder, or the test would touch the real
            // user's templates.
            Assert.StartsWith(dir, TemplateBuilder.UserDir);
            foreach (string name in new[] { "Эвакуатор", "Блок А" })
            {
                var d = new PlanDocument();
                d.Shapes.Add(new SignShape { Code = "F04" });
                // File.Create does not create folders, so this relies on UserDir existing by now;
                // each template is a plain serialized plan holding one F04 sign.
                using (var fs = File.Create(Path.Combine(TemplateBuilder.UserDir, name + ".evt")))
                    new XmlSerializer(typeof(PlanDocument)).Serialize(fs, d);
            }
            // The expected order differs from the order the files were written, so the listing
            // does not follow write order.
            Assert.Equal(new[] { "Блок А", "Эвакуатор" }, TemplateBuilder.UserNames());
            var c = new TestCanvas();
            // A loaded template is pasted like other content: StartPaste arms it and the click at
            // (50, 50) mm drops it into the document.
            c.StartPaste(TemplateBuilder.LoadUser("Блок А"));
            c.ClickAt(50, 50);
            Assert.Equal("F04", Assert.IsType<SignShape>(Assert.Single(c.Doc.Shapes)).Code);
            Assert.Throws<InvalidOperationException>(() => TemplateBuilder.SaveUser("Новый", c.Doc.Shapes));   // платно
            TemplateBuilder.DeleteUser("Блок А");
            Assert.Equal(new[] { "Эвакуатор" }, TemplateBuilder.UserNames());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            // The recursive delete also removes the template file still left after the test.
            Directory.Delete(dir, true);
        }
    }
}
