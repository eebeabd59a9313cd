/*
 * Builds the light, flat user interface and the small modal input dialogs. FlatColors supplies
 * flat colors, and FlatRenderer draws tool strips with them and without borders. Ribbon keeps a
 * tab bar on top and a body below that holds one page per tab. AddPage, AddGroup and Btn/Drop nest
 * pages, then groups, then buttons, and each added item widens its group through FitGroup. The
 * shared tabX field makes the call order matter: call AddFileButton before any AddPage. Dialogs
 * builds fixed-size forms with Base and Buttons and returns the user's values through return
 * values or out parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EvacPlan
{
    /// <summary>Светлый вкладочный интерфейс в стиле Word (лента без границ, текст+иконка).</summary>
    internal class FlatRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Passes the flat color table to the base class and turns off rounded corners. The empty
        /// border override stops the tool strip outline from being drawn.
        /// </summary>
        public FlatRenderer() : base(new FlatColors()) { RoundedEdges = false; }
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { }
    }
    /// <summary>
    /// Each gradient's begin, middle and end use one color, so surfaces render flat. Hover is pale
    /// green, checked and pressed are yellow shades, the tool strip takes Theme.RibbonBg and the
    /// status strip takes Theme.Header.
    /// </summary>
    internal class FlatColors : ProfessionalColorTable
    {
        public override Color ToolStripGradientBegin { get { return Theme.RibbonBg; } }
        public override Color ToolStripGradientMiddle { get { return Theme.RibbonBg; } }
        public override Color ToolStripGradientEnd { get { return Theme.RibbonBg; } }
        public override Color ButtonSelectedHighlight { get { return Color.FromArgb(220, 238, 228); } }
        public override Color ButtonSelectedGradientBegin { get { return Color.FromArgb(220, 238, 228); } }
        public override Color ButtonSelectedGradientMiddle { get { return Color.FromArgb(220, 238, 228); } }
        public override Color ButtonSelectedGradientEnd { get { return Color.FromArgb(220, 238, 228); } }
        public override Color ButtonSelectedBorder { get { return Color.FromArgb(120, 190, 150); } }
        public override Color ButtonCheckedGradientBegin { get { return Color.FromArgb(255, 226, 150); } }
        public override Color ButtonCheckedGradientMiddle { get { return Color.FromArgb(255, 226, 150); } }
        public override Color ButtonCheckedGradientEnd { get { return Color.FromArgb(255, 226, 150); } }
        public override Color ButtonCheckedHighlight { get { return Color.FromArgb(255, 226, 150); } }
        public override Color ButtonPressedGradientBegin { get { return Color.FromArgb(255, 210, 110); } }
        public override Color ButtonPressedGradientMiddle { get { return Color.FromArgb(255, 210, 110); } }
        public override Color ButtonPressedGradientEnd { get { return Color.FromArgb(255, 210, 110); } }
        public override Color MenuItemSelected { get { return Color.FromArgb(220, 238, 228); } }
        public override Color MenuItemBorder { get { return Color.FromArgb(120, 190, 150); } }
        public override Color StatusStripGradientBegin { get { return Theme.Header; } }
        public override Color StatusStripGradientEnd { get { return Theme.Header; } }
    }

    /// <summary>Лента в стиле Word 2010: вкладки как подзаголовки, под ними горизонтальная панель инструментов.</summary>
    public class Ribbon : Panel
    {
        /// <summary>
        /// tabBar holds the file button and the tab labels at absolute positions. body holds the
        /// fill-docked pages, and Select shows one of them.
        /// </summary>
        readonly Panel tabBar = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Theme.Accent };
        readonly Panel body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.RibbonBg };
        /// <summary>
        /// tabs and pages are parallel lists: index i in one belongs to index i in the other, and
        /// Select relies on this.
        /// </summary>
        readonly List<Label> tabs = new List<Label>();
        readonly List<FlowLayoutPanel> pages = new List<FlowLayoutPanel>();
        public Label FileButton;
        /// <summary>
        /// Left edge for the next tab label. AddFileButton sets it to 76 (the 72-pixel button plus
        /// a 4-pixel gap), and each AddPage advances it by the new tab's width.
        /// </summary>
        int tabX;

        public Ribbon()
        {
            Dock = DockStyle.Top;
            Height = 126;
            DoubleBuffered = true;
            // Adding body first and tabBar second lets the top-docked tab bar claim its strip
            // before the fill-docked body takes the rest, because WinForms docks later-added
            // controls first.
            Controls.Add(body);
            Controls.Add(tabBar);
            // Draws a one-pixel border line along the body's bottom edge.
            body.Paint += (s, e) => { using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, body.Height - 1,
                                                        body.Width, body.Height - 1); };
        }
        /// <summary>
        /// Puts the file label at the far left of the tab bar, opens the given menu on click and
        /// darkens on hover. It assigns tabX rather than adding to it, so calling it after AddPage
        /// would place later tabs at 76 and make them overlap earlier ones.
        /// </summary>
        public Label AddFileButton(string text, ContextMenuStrip menu)
        {
            Label l = new Label();
            l.Text = text;
            l.AutoSize = false; l.Width = 72; l.Height = 28; l.Left = 0; l.Top = 0;
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.BackColor = Theme.AccentDark; l.ForeColor = Color.White;
            l.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold); l.Cursor = Cursors.Hand;
            // The point is in label coordinates, so the menu opens just under the label's
            // bottom-left corner.
            l.Click += (s, e) => menu.Show(l, new Point(0, l.Height));
            l.MouseEnter += (s, e) => { l.BackColor = Color.FromArgb(0, 70, 42); };
            l.MouseLeave += (s, e) => { l.BackColor = Theme.AccentDark; };
            tabBar.Controls.Add(l);
            tabX = l.Width + 4;
            FileButton = l;
            return l;
        }
        /// <summary>
        /// Creates a hidden page in the body and a matching tab label in the tab bar. The tab is as
        /// wide as the measured name plus 22 pixels of padding.
        /// </summary>
        public FlowLayoutPanel AddPage(string name)
        {
            FlowLayoutPanel page = new FlowLayoutPanel();
            page.Dock = DockStyle.Fill; page.WrapContents = false; page.AutoScroll = false;
            page.BackColor = Theme.RibbonBg; page.Padding = new Padding(2, 2, 0, 0);
            page.Visible = false;
            body.Controls.Add(page);
            pages.Add(page);
            Font tf = new Font("Segoe UI", 9.5f);
            Label tab = new Label();
            tab.Text = name; tab.AutoSize = false; tab.Height = 28; tab.Top = 0;
            tab.Width = TextRenderer.MeasureText(name, tf).Width + 22; tab.Left = tabX;
            tab.TextAlign = ContentAlignment.MiddleCenter; tab.ForeColor = Color.White;
            tab.Font = tf; tab.Cursor = Cursors.Hand;
            tabX += tab.Width;
            // A per-call local holds the index, so each tab's handlers refer to their own page
            // rather than to a later count.
            int idx = pages.Count - 1;
            tab.Click += (s, e) => Select(idx);
            // Hover coloring applies only to tabs whose page is hidden, so the active tab keeps
            // its RibbonBg color.
            tab.MouseEnter += (s, e) => { if (!pages[idx].Visible) tab.BackColor = Color.FromArgb(0, 140, 86); };
            tab.MouseLeave += (s, e) => { if (!pages[idx].Visible) tab.BackColor = Color.Transparent; };
            tabBar.Controls.Add(tab);
            tabs.Add(tab);
            // Selects the first page as soon as it exists, so the body is never left blank once a
            // page has been added.
            if (pages.Count == 1) Select(0);
            return page;
        }
        /// <summary>
        /// Shows only page idx and gives its tab the body's background with dark text; every other
        /// tab turns transparent with white text. An out-of-range idx hides every page and
        /// highlights no tab.
        /// </summary>
        public void Select(int idx)
        {
            for (int i = 0; i < pages.Count; i++)
            {
                pages[i].Visible = (i == idx);
                tabs[i].BackColor = (i == idx) ? Theme.RibbonBg : Color.Transparent;
                tabs[i].ForeColor = (i == idx) ? Theme.AccentDark : Color.White;
            }
        }
        /// <summary>Группа ленты: панель инструментов с подписью группы по центру снизу (как в Word).</summary>
        public ToolStrip AddGroup(FlowLayoutPanel page, string caption)
        {
            // The height of 94 fits the 74-pixel strip on top and the 18-pixel caption at the
            // bottom, with 2 pixels to spare.
            Panel grp = new Panel { Height = 94, Margin = new Padding(0), Padding = new Padding(0) };
            ToolStrip ts = new ToolStrip();
            ts.Dock = DockStyle.Top;
            ts.GripStyle = ToolStripGripStyle.Hidden;
            ts.ImageScalingSize = new Size(32, 32);
            ts.Renderer = new FlatRenderer();
            // AutoSize is off so the fixed height holds. Turning off overflow keeps items on the
            // strip instead of in an overflow drop-down; FitGroup's width is what gives them room.
            ts.AutoSize = false;
            ts.Height = 74;                                   // равная высота всех групп
            ts.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            ts.CanOverflow = false;
            ts.Padding = new Padding(2, 2, 2, 0);
            ts.BackColor = Theme.RibbonBg;
            Label cap = new Label();
            cap.Text = caption; cap.Dock = DockStyle.Bottom; cap.Height = 18;
            cap.TextAlign = ContentAlignment.MiddleCenter;
            cap.ForeColor = Color.FromArgb(100, 105, 115);
            cap.Font = new Font("Segoe UI", 8.0f);
            grp.Controls.Add(ts);
            grp.Controls.Add(cap);
            // разделитель справа
            grp.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, grp.Width - 1, 6, grp.Width - 1, grp.Height - 6);
            };
            // Every added item resizes the group, so the panel grows as Btn and Drop add buttons.
            ts.ItemAdded += (s, e) => FitGroup(grp, ts, cap);
            page.Controls.Add(grp);
            return ts;
        }
        /// <summary>
        /// Width is the strip's horizontal padding plus 4, plus each item's preferred width and
        /// horizontal margin, or the caption width plus 12, whichever is larger. For example,
        /// padding 4 gives 8; two items of width 40 with margins of 2 give 8 + 42 + 42 = 92; a
        /// caption measuring 100 gives 112, so the group is 112 wide.
        /// </summary>
        static void FitGroup(Panel grp, ToolStrip ts, Label cap)
        {
            int w = ts.Padding.Horizontal + 4;
            foreach (ToolStripItem it in ts.Items)
                w += it.GetPreferredSize(Size.Empty).Width + it.Margin.Horizontal;
            int w2 = TextRenderer.MeasureText(cap.Text, cap.Font).Width + 12;
            grp.Width = Math.Max(w, w2);
        }
        /// <summary>Кнопка ленты: крупная иконка над подписью, подпись — одно или несколько слов.</summary>
        public static ToolStripButton Btn(ToolStrip ts, string text, string icon, EventHandler click, string tip = null)
        {
            // The icon is requested at 32 pixels to match ImageScalingSize, and ImageScaling.None
            // keeps it at its own size. Captions may contain line breaks, so the default tooltip
            // replaces them with spaces.
            ToolStripButton b = new ToolStripButton(text, Icons.Get(icon, 32), click);
            b.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            b.TextImageRelation = TextImageRelation.ImageAboveText;
            b.ImageScaling = ToolStripItemImageScaling.None;
            b.AutoSize = true;
            b.Font = new Font("Segoe UI", 8.25f);
            b.ToolTipText = tip ?? text.Replace("\n", " ");
            b.Padding = new Padding(3, 0, 3, 0);
            ts.Items.Add(b);
            return b;
        }
        /// <summary>
        /// Styled like Btn, but AutoSize is left at its default and the default tooltip uses the
        /// text unchanged.
        /// </summary>
        public static ToolStripDropDownButton Drop(ToolStrip ts, string text, string icon, string tip = null)
        {
            ToolStripDropDownButton b = new ToolStripDropDownButton(text, Icons.Get(icon, 32));
            b.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
            b.TextImageRelation = TextImageRelation.ImageAboveText;
            b.ImageScaling = ToolStripItemImageScaling.None;
            b.Font = new Font("Segoe UI", 8.25f);
            b.ToolTipText = tip ?? text;
            b.Padding = new Padding(3, 0, 3, 0);
            ts.Items.Add(b);
            return b;
        }
    }

    /// <summary>Заголовок панели.</summary>
    public class PanelHeader : Label
    {
        public PanelHeader(string text)
        {
            // The two leading spaces indent the text from the left edge.
            Text = "  " + text;
            Dock = DockStyle.Top;
            Height = 24;
            TextAlign = ContentAlignment.MiddleLeft;
            BackColor = Theme.Header;
            ForeColor = Color.FromArgb(30, 60, 90);
            Font = new Font("Segoe UI", 9, FontStyle.Bold);
        }
    }

    /// <summary>Простые диалоги ввода.</summary>
    public static class Dialogs
    {
        /// <summary>
        /// Returns a fixed-size dialog centered on its parent, with no minimize or maximize box and
        /// no taskbar entry. The caller adds the controls and disposes the form.
        /// </summary>
        static Form Base(string title, int w, int h)
        {
            Form f = new Form();
            f.Text = title; f.Width = w; f.Height = h;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false; f.MinimizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent; f.ShowInTaskbar = false;
            f.Font = new Font("Segoe UI", 9);
            return f;
        }
        /// <summary>
        /// Places OK and Cancel, each 80 wide, at 180 and 92 pixels from the client area's right
        /// edge, at height y. Registering them as the accept and cancel buttons lets Enter and Esc
        /// close the form.
        /// </summary>
        static void Buttons(Form f, int y)
        {
            Button ok = new Button();
            ok.Text = "OK"; ok.DialogResult = DialogResult.OK; ok.Left = f.ClientSize.Width - 180; ok.Top = y; ok.Width = 80;
            Button ca = new Button();
            ca.Text = "Отмена"; ca.DialogResult = DialogResult.Cancel; ca.Left = f.ClientSize.Width - 92; ca.Top = y; ca.Width = 80;
            f.Controls.Add(ok); f.Controls.Add(ca);
            f.AcceptButton = ok; f.CancelButton = ca;
        }
        /// <summary>
        /// Returns the edited text on OK and null on cancel; a null value is shown as an empty box.
        /// </summary>
        public static string InputText(string title, string prompt, string value, bool multiline = false)
        {
            using (Form f = Base(title, 440, multiline ? 300 : 170))
            {
                Label l = new Label { Text = prompt, Left = 12, Top = 12, Width = 400, Height = 20 };
                TextBox t = new TextBox { Left = 12, Top = 36, Width = f.ClientSize.Width - 24,
                                          Text = value ?? "", Multiline = multiline, AcceptsReturn = multiline,
                                          ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None };
                if (multiline) t.Height = 160;
                f.Controls.Add(l); f.Controls.Add(t);
                Buttons(f, t.Bottom + 12);
                // In multiline mode the accept button is cleared so Enter inserts a new line
                // instead of closing; the user must click OK.
                if (multiline) f.AcceptButton = null;
                t.SelectAll();
                return f.ShowDialog() == DialogResult.OK ? t.Text : null;
            }
        }
        /// <summary>Печать листа на нескольких листах A4 (если задано больше 1×1).</summary>
        public static bool AskTiles(out int cols, out int rows, out bool mono)
        {
            // The out parameters get their defaults before the dialog opens, so they are set even
            // when false is returned. Each spinner allows 1 to 10 sheets.
            cols = 2; rows = 2; mono = false;
            using (Form f = Base("Печать на нескольких листах", 380, 230))
            {
                f.Controls.Add(new Label { Text = "План будет увеличен и разбит на листы принтера\n(например, A3/A2 на нескольких листах A4).",
                                           Left = 12, Top = 10, Width = 350, Height = 36 });
                f.Controls.Add(new Label { Text = "Листов по горизонтали:", Left = 12, Top = 58, Width = 170 });
                NumericUpDown nc = new NumericUpDown { Left = 190, Top = 55, Width = 60, Minimum = 1, Maximum = 10, Value = 2 };
                f.Controls.Add(new Label { Text = "Листов по вертикали:", Left = 12, Top = 88, Width = 170 });
                NumericUpDown nr = new NumericUpDown { Left = 190, Top = 85, Width = 60, Minimum = 1, Maximum = 10, Value = 2 };
                CheckBox cm = new CheckBox { Text = "Чёрно-белая печать", Left = 12, Top = 118, Width = 200 };
                f.Controls.AddRange(new Control[] { nc, nr, cm });
                Buttons(f, 150);
                if (f.ShowDialog() != DialogResult.OK) return false;
                cols = (int)nc.Value; rows = (int)nr.Value; mono = cm.Checked;
                return true;
            }
        }
        public static bool AskDpi(string title, out int dpi, out bool mono)
        {
            // The default of 200 matches SelectedIndex 2. The list is a drop-down list of fixed
            // numeric strings, so int.Parse always receives one of them.
            dpi = 200; mono = false;
            using (Form f = Base(title, 340, 180))
            {
                f.Controls.Add(new Label { Text = "Разрешение (точек на дюйм):", Left = 12, Top = 18, Width = 180 });
                ComboBox c = new ComboBox { Left = 200, Top = 15, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
                c.Items.AddRange(new object[] { "96", "150", "200", "300", "600" }); c.SelectedIndex = 2;
                CheckBox m = new CheckBox { Text = "Чёрно-белый", Left = 12, Top = 52, Width = 200 };
                f.Controls.Add(c); f.Controls.Add(m);
                Buttons(f, 95);
                if (f.ShowDialog() != DialogResult.OK) return false;
                dpi = int.Parse((string)c.SelectedItem); mono = m.Checked;
                return true;
            }
        }
        /// <summary>
        /// Shows one grid row per layer; rows can be added but not deleted. Cancel returns false
        /// without touching the document. On OK, EndEdit commits a cell still being edited, and
        /// each row with a non-blank name goes through doc.GetLayer with its trimmed name.
        /// </summary>
        public static bool EditLayers(PlanDocument doc)
        {
            using (Form f = Base("Слои", 420, 400))
            {
                DataGridView g = new DataGridView { Left = 12, Top = 12, Width = f.ClientSize.Width - 24, Height = 300,
                                                    AllowUserToAddRows = true, AllowUserToDeleteRows = false, RowHeadersVisible = false,
                                                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                                                    BackgroundColor = Color.White };
                g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Слой", FillWeight = 60 });
                g.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Видимый", FillWeight = 20 });
                g.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Заблокирован", FillWeight = 25 });
                foreach (LayerInfo l in doc.Layers)
                {
                    int r = g.Rows.Add(l.Name, l.Visible, l.Locked);
                    // Existing layer names are read-only, so rows cannot rename layers; only new
                    // rows take typed names.
                    g.Rows[r].Cells[0].ReadOnly = true;
                }
                f.Controls.Add(g);
                Buttons(f, 322);
                if (f.ShowDialog() != DialogResult.OK) return false;
                g.EndEdit();
                foreach (DataGridViewRow row in g.Rows)
                {
                    if (row.IsNewRow) continue;
                    string name = Convert.ToString(row.Cells[0].Value);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    LayerInfo l = doc.GetLayer(name.Trim());
                    // A checkbox that was never set holds no bool, so Visible falls back to true
                    // and Locked falls back to false.
                    l.Visible = row.Cells[1].Value is bool ? (bool)row.Cells[1].Value : true;
                    l.Locked = row.Cells[2].Value is bool && (bool)row.Cells[2].Value;
                }
                return true;
            }
        }
    }
}
