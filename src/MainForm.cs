/*
 * Builds the main window of the evacuation-plan editor and routes every user command into a
 * PlanCanvas, which owns the open PlanDocument, its selection, the active tool and the snapping
 * modes. The constructor creates the controls and then runs BuildRibbon, BuildLayout, BuildStatus
 * and WireCanvas in that order. A document is loaded only once the form is shown. Ribbon buttons,
 * menus, the template and sign trees and keyboard shortcuts all end in canvas calls or in this
 * form's file, export and print methods. Canvas events flow back to refresh the title, the
 * property grid, the status bar and the checked tool buttons. Saving, template saving, exporting
 * and printing first pass through Demo.Block, which can stop them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EvacPlan {
    public class MainForm : Form {
        /// <summary>
        /// Base window caption. UpdateTitle appends the file name and modified mark to it, and
        /// every message box here uses it as its caption.
        /// </summary>
        const string AppTitle = "План эвакуации (демо-версия)";

        /// <summary>
        /// The drawing surface. It holds the current document, selection, active tool and mode
        /// flags, and almost every command in this form delegates to it.
        /// </summary>
        readonly PlanCanvas canvas;
        /// <summary>
        /// Shows the document when nothing is selected, a single shape, or all selected shapes at
        /// once (see OnSelection).
        /// </summary>
        readonly PropertyGrid props;
        /// <summary>
        /// Lists what OnSelection put into the grid. When several shapes are selected, picking one
        /// entry narrows the grid to that shape.
        /// </summary>
        readonly ComboBox propCombo;
        /// <summary>
        /// Construction template tree. Leaf node Tags hold the actions that run on a left click.
        /// </summary>
        readonly TreeView tplTree;
        /// <summary>
        /// Safety sign tree. Leaf node Tags hold sign codes.
        /// </summary>
        readonly TreeView signTree;
        /// <summary>
        /// Names of saved user templates, as returned by TemplateBuilder.UserNames.
        /// </summary>
        readonly ListBox userList;
        readonly Ribbon ribbon;

        readonly StatusStrip status;
        /// <summary>
        /// Status labels for the file name, the hint text, the cursor coordinates in metres and the
        /// zoom percentage.
        /// </summary>
        readonly ToolStripStatusLabel stFile, stHint, stCoords, stZoom;
        /// <summary>
        /// Status-bar toggle for smart guides. btnGuides, declared next, is the ribbon button for
        /// the same canvas flag, and SyncToggles keeps both checked states equal.
        /// </summary>
        ToolStripButton tgGuides;
        ToolStripButton btnGuides, tgGrid, tgSnapGrid, tgOSnap, tgOrtho, tgTrack, btnMono, btnDark;
        /// <summary>
        /// Maps each tool to its ribbon button, so the ToolChanged handler can check only the
        /// button of the active tool.
        /// </summary>
        readonly Dictionary<ToolKind, ToolStripButton> toolButtons = new Dictionary<ToolKind, ToolStripButton>();
        /// <summary>
        /// Bar above the canvas showing the file name, modified mark, scale and page size.
        /// UpdateTitle fills it.
        /// </summary>
        readonly Label docTab;

        /// <summary>
        /// Path the document was loaded from or last saved to. Null means a new, sample or imported
        /// plan with no file yet, which makes Save ask for a name.
        /// </summary>
        string filePath;

        /// <summary>
        /// open is an optional path from the caller. It is examined only when the form is first
        /// shown.
        /// </summary>
        public MainForm(string open) {
            Text = AppTitle;
            Width = 1360; Height = 860;
            WindowState = FormWindowState.Maximized;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);
            KeyPreview = true;
            // If the executable's icon cannot be read, the failure is ignored and the default form
            // icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            canvas = new PlanCanvas { Dock = DockStyle.Fill };
            props = new PropertyGrid {
                Dock = DockStyle.Fill, ToolbarVisible = true, HelpVisible = true,
                PropertySort = PropertySort.Categorized
            };
            // DropDownList keeps the combo read-only, so its entries come only from OnSelection.
            propCombo = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            tplTree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ShowLines = true, ItemHeight = 22, BorderStyle = BorderStyle.None };
            signTree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ItemHeight = 34, BorderStyle = BorderStyle.None, ShowLines = true };
            userList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, ItemHeight = 20 };
            ribbon = new Ribbon();
            status = new StatusStrip { Renderer = new FlatRenderer() };
            stFile = new ToolStripStatusLabel(); stHint = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            // With AutoSize off, the coordinate and zoom labels keep fixed widths, so changing
            // text does not shift the other items.
            stCoords = new ToolStripStatusLabel { AutoSize = false, Width = 230 };
            stZoom = new ToolStripStatusLabel { AutoSize = false, Width = 110 };
            docTab = new Label();

            // BuildRibbon runs first so btnGuides already exists when BuildStatus calls
            // SyncToggles. The status strip is added after the main layout, and WinForms docks the
            // last-added controls first, so it takes the bottom edge before the splits fill the
            // rest.
            BuildRibbon();
            BuildLayout();
            BuildStatus();
            WireCanvas();

            // Loading waits for Shown, so the window handle exists and SetDoc can queue its second
            // FitAll.
            Shown += (s, e) => {
                // Three cases. An existing file with a .dxf extension (compared
                // case-insensitively) goes to a fresh document. Any other existing file is opened
                // as a plan. A null, empty or missing path shows the sample plan.
                if (!string.IsNullOrEmpty(open) && File.Exists(open) &&
                    Path.GetExtension(open).ToLowerInvariant() == ".dxf") {
                    // чертёж DXF — как подложка на новом плане
                    PlanDocument doc = new PlanDocument(); PlanDocument.Current = doc; SetDoc(doc, null);
                    // The import area is the page inset by 10 on every side. For a 420 × 297 page
                    // that is X 10, Y 10, width 400, height 277. The new document is made current
                    // and shown first, so the imported group lands in it.
                    ImportDxfFile(open, new RectangleF(10, 10, doc.PageWidth - 20, doc.PageHeight - 20));
                }
                else if (!string.IsNullOrEmpty(open) && File.Exists(open)) OpenFile(open);
                else NewSample();
            };
        }

        #region ------------- компоновка -------------

        /// <summary>
        /// Left is a fixed-width properties panel. The centre has the document bar above the
        /// canvas. The right is a fixed-width sidebar with the construction template tree above
        /// tabs for safety signs and user templates.
        /// </summary>
        void BuildLayout() {
            // главное: левая панель «Свойства» + основная область
            SplitContainer outer = new SplitContainer {
                Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterWidth = 5, BackColor = Theme.Border
            };
            // FixedPanel.Panel2 keeps the right sidebar's width when the window resizes, just as
            // outer keeps the properties panel's width fixed.
            SplitContainer inner = new SplitContainer {
                Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, SplitterWidth = 5, BackColor = Theme.Border
            };

            // свойства
            outer.Panel1.BackColor = Theme.Panel;
            props.LineColor = Theme.Header;
            props.CategoryForeColor = Color.FromArgb(30, 60, 90);
            // With no selection the grid shows the document, so an edit only marks it modified,
            // repaints and refreshes the title. Edits to shapes go through canvas.Commit instead.
            props.PropertyValueChanged += (s, e) => {
                if (props.SelectedObject is PlanDocument) { canvas.Modified = true; canvas.Invalidate(); UpdateTitle(); }
                else canvas.Commit();
            };
            // With one shape selected, the only entry is that shape and the grid already shows it.
            // With several, entry 0 is a plain string, so only an explicit pick of a ShapeItem
            // switches the grid to a single shape.
            propCombo.SelectedIndexChanged += (s, e) => {
                ShapeItem it = propCombo.SelectedItem as ShapeItem;
                if (it != null && canvas.Selection.Count > 1) props.SelectedObject = it.Shape;
            };
            // The filling grid is added first. WinForms docks controls in reverse order of
            // addition, so the combo and header added after it claim their edges first and the
            // grid takes what remains.
            outer.Panel1.Controls.Add(props);
            outer.Panel1.Controls.Add(propCombo);
            outer.Panel1.Controls.Add(new PanelHeader("Свойства"));

            // полотно + вкладка документа
            inner.Panel1.BackColor = Theme.Panel;
            docTab.Dock = DockStyle.Top; docTab.Height = 24;
            docTab.TextAlign = ContentAlignment.MiddleLeft;
            docTab.BackColor = Theme.Panel; docTab.Padding = new Padding(8, 0, 0, 0);
            docTab.Font = new Font("Segoe UI", 9f, FontStyle.Bold); docTab.ForeColor = Color.FromArgb(40, 50, 60);
            // Same ordering rule: the canvas fills whatever the top-docked document bar leaves.
            inner.Panel1.Controls.Add(canvas);
            inner.Panel1.Controls.Add(docTab);

            // правая боковая панель с двумя вкладками
            inner.Panel2.BackColor = Theme.Panel;
            // Horizontal split, with the template tree on top and the sign and user-template tabs
            // below.
            SplitContainer split = new SplitContainer {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 5, BackColor = Theme.Border
            };
            split.Panel1.Controls.Add(tplTree);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            TabPage tpSign = new TabPage("Знаки безопасности") { BackColor = Color.White };
            TabPage tpUser = new TabPage("Мои шаблоны") { BackColor = Color.White };
            tpSign.Controls.Add(signTree);
            tpUser.Controls.Add(userList);
            // Docked to the bottom of the user tab. Its buttons save the current selection as a
            // template or delete the selected list entry.
            ToolStrip userBar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Renderer = new FlatRenderer(), Dock = DockStyle.Bottom };
            userBar.Items.Add(new ToolStripButton("Сохранить выделенное", null, (s, e) => SaveUserTemplate()) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            userBar.Items.Add(new ToolStripButton("Удалить", null, (s, e) => DeleteUserTemplate()) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            tpUser.Controls.Add(userBar);
            tabs.TabPages.Add(tpSign);
            tabs.TabPages.Add(tpUser);
            split.Panel2.Controls.Add(tabs);

            inner.Panel2.Controls.Add(split);
            inner.Panel2.Controls.Add(new PanelHeader("Шаблоны построений"));

            outer.Panel2.Controls.Add(inner);
            Controls.Add(outer);
            Controls.Add(ribbon);

            // Splitter distances are set on Load, when the containers have their real sizes. inner
            // gives the sidebar 300 but keeps the canvas at least 300 wide: width 1100 gives 800,
            // width 500 gives 300. split gives the template tree 38% of the height, at least 120:
            // height 600 gives 228, height 200 gives 120.
            Load += (s, e) => {
                outer.SplitterDistance = 270;
                inner.SplitterDistance = Math.Max(300, inner.Width - 300);
                split.SplitterDistance = Math.Max(120, split.Height * 38 / 100);
            };

            // The trees and the user list are filled once here. The user list is refilled after
            // each template save or delete.
            FillTemplateTree();
            FillSignTree();
            RefreshUserList();
            // A single click and a double click both insert the selected user template through
            // StartPaste.
            userList.DoubleClick += (s, e) => InsertUserTemplate();
            userList.Click += (s, e) => InsertUserTemplate();
        }

        /// <summary>
        /// Builds the status strip from left to right: file name, a stretching hint label, six mode
        /// toggles, cursor coordinates and zoom.
        /// </summary>
        void BuildStatus() {
            stFile.Text = "";
            // Makes a check-on-click text button, appends it to the strip and returns it, so the
            // call order sets the on-screen order.
            Func<string, string, ToolStripButton> mk = (text, tip) => {
                ToolStripButton b = new ToolStripButton(text) {
                    CheckOnClick = true, ToolTipText = tip, DisplayStyle = ToolStripItemDisplayStyle.Text,
                    Margin = new Padding(1, 2, 1, 0)
                };
                status.Items.Add(b);
                return b;
            };
            // stHint has Spring set, so it absorbs spare width and pushes the toggles and readouts
            // to the right end.
            status.Items.Add(stFile);
            status.Items.Add(stHint);
            tgGrid = mk("СЕТКА", "Показывать сетку (F7)");
            tgSnapGrid = mk("ШАГ", "Привязка к сетке (F9)");
            tgOSnap = mk("ПРИВЯЗКА", "Объектная привязка к точкам (F3)");
            tgTrack = mk("ОТСЛЕЖ.", "Объектное отслеживание — выравнивание по точкам (F11)");
            tgOrtho = mk("ОРТО", "Ортогональный режим (F8)");
            tgGuides = mk("НАПРАВЛ.", "Умные направляющие: выравнивание по краям и центрам объектов при перетаскивании (F6)");
            status.Items.Add(stCoords);
            status.Items.Add(stZoom);

            // Each toggle copies its new checked state into the matching canvas mode. Changes
            // reported by the canvas come back through TogglesChanged, which calls SyncToggles.
            tgGrid.Click += (s, e) => { canvas.ShowGrid = tgGrid.Checked; canvas.Invalidate(); };
            tgSnapGrid.Click += (s, e) => canvas.GridSnap = tgSnapGrid.Checked;
            tgOSnap.Click += (s, e) => canvas.OSnap = tgOSnap.Checked;
            tgTrack.Click += (s, e) => canvas.Tracking = tgTrack.Checked;
            tgOrtho.Click += (s, e) => canvas.Ortho = tgOrtho.Checked;
            // Smart guides also have a ribbon button, so this toggle resyncs all buttons to update
            // that one too.
            tgGuides.Click += (s, e) => { canvas.SmartGuides = tgGuides.Checked; SyncToggles(); };

            Controls.Add(status);
            // The initial checked states are read from the canvas's own defaults.
            SyncToggles();
        }

        /// <summary>
        /// Pulls every mode flag from the canvas into the buttons. The canvas holds the state, so
        /// any code path that changes a flag can call this without knowing which button was used.
        /// </summary>
        void SyncToggles() {
            tgGrid.Checked = canvas.ShowGrid; tgSnapGrid.Checked = canvas.GridSnap;
            tgOSnap.Checked = canvas.OSnap; tgTrack.Checked = canvas.Tracking; tgOrtho.Checked = canvas.Ortho;
            tgGuides.Checked = canvas.SmartGuides;
            // btnGuides is assigned in BuildRibbon, not here, hence the null guard.
            if (btnGuides != null) btnGuides.Checked = canvas.SmartGuides;
        }

        #endregion

        #region ------------- ленточное меню -------------

        /// <summary>
        /// Builds the File drop-down and the ribbon pages Главная, Редактор, Оформление, Вид and
        /// Вывод. Each button only forwards to a canvas call or to a method of this form.
        /// </summary>
        void BuildRibbon() {
            ContextMenuStrip fileMenu = new ContextMenuStrip {
                Renderer = new FlatRenderer(), ImageScalingSize = new Size(24, 24)
            };
            // F creates a File-menu item with an optional 24-pixel icon and shortcut; Keys.None
            // leaves the item without a shortcut. ProcessCmdKey handles the same combinations at
            // form level.
            Action<string, string, Keys, EventHandler> F = (text, icon, keys, h) => {
                ToolStripMenuItem mi = new ToolStripMenuItem(text, icon == null ? null : Icons.Get(icon, 24), h);
                if (keys != Keys.None) mi.ShortcutKeys = keys;
                fileMenu.Items.Add(mi);
            };
            F("Купить полную версию…", "buy", Keys.None, (s, e) => Demo.OpenBuyPage());
            fileMenu.Items.Add(new ToolStripSeparator());
            F("Создать", "new", Keys.Control | Keys.N, (s, e) => NewDoc());
            // ConfirmLoss is checked before the current document is replaced by the sample.
            F("Создать по шаблону (пример плана)", "sample", Keys.None, (s, e) => { if (ConfirmLoss()) NewSample(); });
            F("Открыть...", "open", Keys.Control | Keys.O, (s, e) => OpenDialog());
            F("Сохранить", "save", Keys.Control | Keys.S, (s, e) => Save(false));
            F("Сохранить как...", "saveas", Keys.Control | Keys.Shift | Keys.S, (s, e) => Save(true));
            fileMenu.Items.Add(new ToolStripSeparator());
            F("Импорт DXF (подложка)...", "dxfin", Keys.None, (s, e) => ImportDxf());
            F("Вставить растровую подложку...", "image", Keys.None, (s, e) => InsertImage());
            fileMenu.Items.Add(new ToolStripSeparator());
            F("Экспорт в PDF...", "pdf", Keys.None, (s, e) => ExportImage(true));
            F("Экспорт в изображение (PNG/JPG/BMP)...", "png", Keys.None, (s, e) => ExportImage(false));
            F("Экспорт в DXF...", "dxf", Keys.None, (s, e) => ExportDxf());
            fileMenu.Items.Add(new ToolStripSeparator());
            F("Предварительный просмотр", "preview", Keys.None, (s, e) => Preview(1, 1, false));
            F("Печать...", "print", Keys.Control | Keys.P, (s, e) => Print(1, 1, false));
            F("Печать на нескольких листах...", "tiles", Keys.None, (s, e) => PrintTiles());
            fileMenu.Items.Add(new ToolStripSeparator());
            F("О программе", "help", Keys.None, (s, e) => About());
            // A null icon name gives a menu item with no image.
            F("Выход", null, Keys.Alt | Keys.F4, (s, e) => Close());
            ribbon.AddFileButton("Файл", fileMenu);

            // вкладка «Главная»
            FlowLayoutPanel page = ribbon.AddPage("Главная");
            ToolStrip gDoc = ribbon.AddGroup(page, "Документ");
            Ribbon.Btn(gDoc, "Создать", "new", (s, e) => NewDoc());
            Ribbon.Btn(gDoc, "Открыть", "open", (s, e) => OpenDialog());
            // Demo.ShowBuy receives this form as its owner.
            Ribbon.Btn(gDoc, "Купить", "buy", (s, e) => Demo.ShowBuy(this), "Демо-версия: сохранение и экспорт — в полной версии");

            ToolStrip gEdit = ribbon.AddGroup(page, "Правка");
            Ribbon.Btn(gEdit, "Отменить", "undo", (s, e) => canvas.Undo(), "Отменить (Ctrl+Z)");
            Ribbon.Btn(gEdit, "Вернуть", "redo", (s, e) => canvas.Redo(), "Вернуть (Ctrl+Y)");
            Ribbon.Btn(gEdit, "Копировать", "copy", (s, e) => canvas.CopySelection(), "Копировать (Ctrl+C)");
            Ribbon.Btn(gEdit, "Вставить", "paste", (s, e) => canvas.PasteClipboard(), "Вставить (Ctrl+V)");
            Ribbon.Btn(gEdit, "Удалить", "delete", (s, e) => canvas.DeleteSelection(), "Удалить (Del)");

            ToolStrip gSel = ribbon.AddGroup(page, "Выделение");
            // Only this Select button and the buttons made by ToolBtn are stored in toolButtons.
            // Command buttons such as Select All are never shown as checked.
            toolButtons[ToolKind.Select] = Ribbon.Btn(gSel, "Выбор", "select",
                (s, e) => canvas.SetTool(ToolKind.Select), "Выбор объектов (Esc)");
            Ribbon.Btn(gSel, "Выделить\nвсё", "selectall",
                (s, e) => { canvas.SetTool(ToolKind.Select); canvas.SelectAll(); }, "Выделить всё (Ctrl+A)");
            // The drop-down's items each select every shape matching a predicate.
            ToolStripDropDownButton dropSel = Ribbon.Drop(gSel, "Быстрый\nвыбор", "props",
                "Выделить все объекты определённого типа");
            // These filters use "is", so subclasses of each shape type match as well.
            dropSel.DropDownItems.Add("Все стены", null, (s, e) => canvas.SelectWhere(x => x is WallShape));
            dropSel.DropDownItems.Add("Все двери", null, (s, e) => canvas.SelectWhere(x => x is DoorShape));
            dropSel.DropDownItems.Add("Все окна", null, (s, e) => canvas.SelectWhere(x => x is WindowShape));
            dropSel.DropDownItems.Add("Все пути эвакуации", null, (s, e) => canvas.SelectWhere(x => x is PathShape));
            dropSel.DropDownItems.Add("Все знаки", null, (s, e) => canvas.SelectWhere(x => x is SignShape));
            dropSel.DropDownItems.Add("Все тексты", null, (s, e) => canvas.SelectWhere(x => x is TextShape));
            // Matches the exact runtime type of the first selected shape, so unlike the "is"
            // filters above, subclasses do not match. With an empty selection nothing happens.
            dropSel.DropDownItems.Add("Объекты того же типа, что выделенный", null, (s, e) => {
                if (canvas.Selection.Count == 0) return; Type t = canvas.Selection[0].GetType();
                canvas.SelectWhere(x => x.GetType() == t);
            });

            ToolStrip gArr = ribbon.AddGroup(page, "Упорядочить");
            // Each click rotates the selection by 90 degrees.
            Ribbon.Btn(gArr, "Повернуть", "rotate", (s, e) => canvas.RotateSelection(90), "Повернуть на 90° (R)");
            Ribbon.Btn(gArr, "Группа", "group", (s, e) => canvas.Group(), "Сгруппировать (Ctrl+G)");
            Ribbon.Btn(gArr, "Разгруп-\nпировать", "ungroup", (s, e) => canvas.Ungroup(), "Разгруппировать (Ctrl+Shift+G)");
            Ribbon.Btn(gArr, "Вперёд", "front", (s, e) => canvas.BringSelectionToFront());
            Ribbon.Btn(gArr, "Назад", "back", (s, e) => canvas.SendSelectionToBack());

            ToolStrip gAl = ribbon.AddGroup(page, "Выровнять");
            ToolStripDropDownButton abtnH = Ribbon.Drop(gAl, "По гори-\nзонтали", "alignch",
                "Выровнять выделенные объекты по горизонтали (один объект — по листу)");
            abtnH.DropDownItems.Add("По левому краю", Icons.Get("alignl", 20), (s, e) => canvas.AlignSelection(AlignMode.Left));
            abtnH.DropDownItems.Add("По центру", Icons.Get("alignch", 20), (s, e) => canvas.AlignSelection(AlignMode.CenterH));
            abtnH.DropDownItems.Add("По правому краю", Icons.Get("alignr", 20), (s, e) => canvas.AlignSelection(AlignMode.Right));
            abtnH.DropDownItems.Add(new ToolStripSeparator());
            // true distributes horizontally. The vertical menu below passes false.
            abtnH.DropDownItems.Add("Распределить с равным промежутком", Icons.Get("disth", 20), (s, e) => canvas.DistributeSelection(true));
            ToolStripDropDownButton abtnV = Ribbon.Drop(gAl, "По верти-\nкали", "alignm",
                "Выровнять выделенные объекты по вертикали (один объект — по листу)");
            abtnV.DropDownItems.Add("По верхнему краю", Icons.Get("alignt", 20), (s, e) => canvas.AlignSelection(AlignMode.Top));
            abtnV.DropDownItems.Add("По середине", Icons.Get("alignm", 20), (s, e) => canvas.AlignSelection(AlignMode.Middle));
            abtnV.DropDownItems.Add("По нижнему краю", Icons.Get("alignb", 20), (s, e) => canvas.AlignSelection(AlignMode.Bottom));
            abtnV.DropDownItems.Add(new ToolStripSeparator());
            abtnV.DropDownItems.Add("Распределить с равным промежутком", Icons.Get("distv", 20), (s, e) => canvas.DistributeSelection(false));
            // Flips the canvas flag directly, then SyncToggles updates both this button and the
            // status-bar toggle. The button itself is not check-on-click.
            btnGuides = Ribbon.Btn(gAl, "Направ-\nляющие", "guides",
                (s, e) => { canvas.SmartGuides = !canvas.SmartGuides; SyncToggles(); },
                "Умные направляющие: при перетаскивании объект прилипает к краям и центрам соседей и листа, " +
                "показываются линии выравнивания (F6). Alt — временно отключить");

            // вкладка «Редактор»
            ToolStrip gBuild = ribbon.AddGroup(page = ribbon.AddPage("Редактор"), "Строительные элементы");
            // ToolBtn registers each of these in toolButtons, so ToolChanged highlights the active
            // one.
            ToolBtn(gBuild, "Стена", "wall", ToolKind.Wall);
            ToolBtn(gBuild, "Дверь", "door", ToolKind.Door);
            ToolBtn(gBuild, "Окно", "window", ToolKind.Window);
            ToolBtn(gBuild, "Лестница", "stairs", ToolKind.Stairs);

            ToolStrip gEv = ribbon.AddGroup(page, "Эвакуация");
            ToolBtn(gEv, "Основной\nпуть", "pathmain", ToolKind.PathMain);
            ToolBtn(gEv, "Запасной\nпуть", "pathres", ToolKind.PathReserve);
            // Sign buttons use "sign:" plus the sign code as the icon name and start the Sign tool
            // with that code via StartSign.
            Ribbon.Btn(gEv, "Вы здесь", "sign:YAH", (s, e) => StartSign("YAH"), "Знак «Вы находитесь здесь»");
            Ribbon.Btn(gEv, "Выход", "sign:E01-01", (s, e) => StartSign("E01-01"), "Знак «Выход здесь»");
            Ribbon.Btn(gEv, "Огнету-\nшитель", "sign:F04", (s, e) => StartSign("F04"), "Знак «Огнетушитель»");

            ToolStrip gRec = ribbon.AddGroup(page, "Рисование");
            ToolBtn(gRec, "Отрезок", "line", ToolKind.Line);
            ToolBtn(gRec, "Полилиния", "polyline", ToolKind.Polyline);
            ToolBtn(gRec, "Прямо-\nугольник", "rect", ToolKind.Rect);
            ToolBtn(gRec, "Эллипс", "ellipse", ToolKind.Ellipse);
            ToolBtn(gRec, "Текст", "text", ToolKind.Text);
            ToolBtn(gRec, "Размер", "dim", ToolKind.Dimension);

            ToolStrip gBack = ribbon.AddGroup(page, "Подложка");
            Ribbon.Btn(gBack, "Растр", "image", (s, e) => InsertImage(),
                "Вставить растровое изображение (скан плана БТИ) как подложку для обводки");
            Ribbon.Btn(gBack, "Импорт\nDXF", "dxfin", (s, e) => ImportDxf(),
                "Импортировать чертёж DXF как подложку");
            Ribbon.Btn(gBack, "Блокиро-\nвать", "lock", (s, e) => ToggleImageLock(),
                "Заблокировать / разблокировать растровые подложки");

            // вкладка «Оформление»
            ToolStrip gTpl = ribbon.AddGroup(page = ribbon.AddPage("Оформление"), "Блоки оформления");
            Ribbon.Btn(gTpl, "Полный\nкомплект", "kit", (s, e) => InsertFullKit(),
                "Рамка, заголовок, телефоны, действия при пожаре и аварии, условные обозначения");
            // The frame is built for the current document and added directly with AddShapes. The
            // other blocks are handed to StartPaste.
            Ribbon.Btn(gTpl, "Рамка", "frame", (s, e) => canvas.AddShapes(new[] { TemplateBuilder.Frame(canvas.Doc) }, true));
            Ribbon.Btn(gTpl, "Заголовок", "header", (s, e) => canvas.StartPaste(new List<Shape> { TemplateBuilder.Header("Этаж 1") }));
            Ribbon.Btn(gTpl, "Телефоны", "phones", (s, e) => canvas.StartPaste(new List<Shape> { TemplateBuilder.Phones() }));
            Ribbon.Btn(gTpl, "Внимание", "phones", (s, e) => canvas.StartPaste(new List<Shape> { TemplateBuilder.Attention() }));
            Ribbon.Btn(gTpl, "Действия\nпри пожаре", "actions", (s, e) => canvas.StartPaste(new List<Shape> { TemplateBuilder.ActionsFire() }));
            Ribbon.Btn(gTpl, "Действия\nпри аварии", "actions", (s, e) => canvas.StartPaste(new List<Shape> { TemplateBuilder.ActionsAccident() }));
            Ribbon.Btn(gTpl, "Условные\nобозначения", "legend", (s, e) => canvas.StartPaste(new List<Shape> { TemplateBuilder.Legend(150f) }),
                "Легенда собирается автоматически из знаков на плане");
            ToolStrip gUser = ribbon.AddGroup(page, "Шаблоны пользователя");
            Ribbon.Btn(gUser, "Сохранить\nкак шаблон", "template", (s, e) => SaveUserTemplate());

            // вкладка «Вид»
            ToolStrip gView = ribbon.AddGroup(page = ribbon.AddPage("Вид"), "Позиция");
            // The zoom buttons scale about the canvas centre, ×1.25 in and ×0.8 out. One click
            // each way returns to the starting zoom, since 1.25 × 0.8 = 1.
            Ribbon.Btn(gView, "Весь лист", "fit", (s, e) => canvas.FitAll(), "Показать весь лист (Home)");
            Ribbon.Btn(gView, "Увеличить", "zoomin", (s, e) => canvas.ZoomAt(1.25f, new PointF(canvas.Width / 2f, canvas.Height / 2f)));
            Ribbon.Btn(gView, "Уменьшить", "zoomout", (s, e) => canvas.ZoomAt(0.8f, new PointF(canvas.Width / 2f, canvas.Height / 2f)));
            Ribbon.Btn(gView, "К выделен-\nному", "zoomsel", (s, e) => canvas.ZoomSelection());

            ToolStrip gDisplay = ribbon.AddGroup(page, "Отображение");
            // btnMono and btnDark become check-on-click just after creation. Each click flips
            // Checked, and the handler copies it into the canvas and repaints.
            btnMono = Ribbon.Btn(gDisplay, "Ч/Б\nчертёж", "bw", (s, e) => { canvas.Mono = btnMono.Checked; canvas.Invalidate(); });
            btnMono.CheckOnClick = true;
            btnDark = Ribbon.Btn(gDisplay, "Чёрный\nфон", "dark", (s, e) => { canvas.DarkBg = btnDark.Checked; canvas.Invalidate(); });
            btnDark.CheckOnClick = true;
            // Flips the canvas grid flag and resyncs, so the СЕТКА status toggle matches.
            Ribbon.Btn(gDisplay, "Сетка", "grid", (s, e) => { canvas.ShowGrid = !canvas.ShowGrid; SyncToggles(); canvas.Invalidate(); });
            Ribbon.Btn(gDisplay, "Слои", "layers", (s, e) => {
                // Runs only if the layers dialog returns true. The selection is cleared,
                // OnSelection shows the document again, and the plan is marked modified.
                if (Dialogs.EditLayers(canvas.Doc)) { canvas.Selection.Clear(); canvas.Modified = true; canvas.Invalidate(); OnSelection(); }
            });
            ToolStrip gMeas = ribbon.AddGroup(page, "Измерение");
            ToolBtn(gMeas, "Расстояние", "measure", ToolKind.MeasureDist);
            ToolBtn(gMeas, "Площадь", "area", ToolKind.MeasureArea);

            // вкладка «Вывод»
            ToolStrip gOut = ribbon.AddGroup(page = ribbon.AddPage("Вывод"), "Полная версия");
            Ribbon.Btn(gOut, "Купить", "buy", (s, e) => Demo.OpenBuyPage(), "Купить полную версию на britelor.ru");
            Ribbon.Btn(gOut, "Что даёт\nлицензия", "help", (s, e) => Demo.ShowBuy(this));
        }

        /// <summary>
        /// Creates a ribbon button that switches the canvas to tool t, uses the tool's display name
        /// as the tooltip, and records the button in toolButtons. A later call for the same tool
        /// replaces the earlier entry.
        /// </summary>
        ToolStripButton ToolBtn(ToolStrip g, string text, string icon, ToolKind t) {
            ToolStripButton b = Ribbon.Btn(g, text, icon, (s, e) => canvas.SetTool(t), CanvasToolTip(t));
            toolButtons[t] = b; return b;
        }
        /// <summary>
        /// The tooltip text is the canvas's own name for the tool.
        /// </summary>
        static string CanvasToolTip(ToolKind t) { return PlanCanvas.ToolName(t); }

        /// <summary>
        /// SignCode is set before SetTool so the Sign tool starts with this code.
        /// </summary>
        void StartSign(string code) {
            canvas.SignCode = code;
            canvas.SetTool(ToolKind.Sign);
        }

        #endregion

        #region ------------- отдельные вкладки -------------

        /// <summary>
        /// Each leaf node stores an Action in Tag, and a left click runs it. Category nodes have no
        /// Action, so clicks on them only expand or collapse.
        /// </summary>
        void FillTemplateTree() {
            // Image keys equal the icon names, so a node's ImageKey picks the matching 20-pixel
            // icon.
            ImageList il = new ImageList { ImageSize = new Size(20, 20), ColorDepth = ColorDepth.Depth32Bit };
            string[] icons = { "wall", "door", "window", "stairs", "pathmain", "pathres", "frame", "header", "phones",
                "actions", "legend", "kit", "text", "dim" };
            foreach (string s in icons) il.Images.Add(s, Icons.Get(s, 20));
            tplTree.ImageList = il;
            // Nodes made by the helper get this regular font through NodeFont while the tree
            // itself is bold, which leaves only the root bold.
            Font f = new Font("Segoe UI", 9f);
            tplTree.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            TreeNode root = new TreeNode("ШАБЛОНЫ") { ImageKey = "kit", SelectedImageKey = "kit" };
            tplTree.Nodes.Add(root);

            // Adds a child node with the given text, icon key and action, and returns it so it can
            // serve as a parent.
            Func<TreeNode, string, string, Action, TreeNode> add = (parent, text, icon, act) => {
                TreeNode n = new TreeNode(text) { NodeFont = f, ImageKey = icon, SelectedImageKey = icon, Tag = act };
                parent.Nodes.Add(n); return n;
            };

            TreeNode walls = add(root, "Стены", "wall", null);
            // In C# 5 and later each foreach iteration has its own th, so every delegate keeps the
            // thickness of its own node. Labels use two decimals in the current culture.
            foreach (float th in new float[] { 0.64f, 0.51f, 0.38f, 0.25f })
                add(walls, "Стена " + th.ToString("0.00") + " м", "wall", delegate {
                    // Sets the thickness for the walls drawn next, then switches to the wall tool.
                    canvas.WallThicknessM = th; canvas.SetTool(ToolKind.Wall);
                });
            // перегородки 120 и 80 мм
            foreach (float th in new float[] { 0.12f, 0.08f })
                add(walls, "Перегородка " + th.ToString("0.00") + " м", "wall", delegate {
                    // Same as above, for the thinner partition values.
                    canvas.WallThicknessM = th; canvas.SetTool(ToolKind.Wall);
                });

            TreeNode dd = add(root, "Двери", "door", null);
            foreach (float w in new float[] { 0.7f, 0.8f, 0.9f, 1.0f, 1.2f })
                add(dd, "Дверь " + w.ToString("0.0") + " м", "door", delegate {
                    // Single-leaf doors clear DoorDouble and the two-leaf entries below set it, so
                    // the flag matches the node clicked last.
                    canvas.DoorWidthM = w; canvas.DoorDouble = false; canvas.SetTool(ToolKind.Door);
                });
            foreach (float w in new float[] { 1.2f, 1.5f, 1.8f })
                add(dd, "Двупольная " + w.ToString("0.0") + " м", "door", delegate {
                    canvas.DoorWidthM = w; canvas.DoorDouble = true; canvas.SetTool(ToolKind.Door);
                });

            TreeNode ww = add(root, "Окна", "window", null);
            foreach (float w in new float[] { 1.0f, 1.5f, 2.0f, 2.2f, 2.5f, 2.6f })
                add(ww, "Окно " + w.ToString("0.0") + " м", "window", delegate {
                    // Sets the window length used by the Window tool.
                    canvas.WindowLenM = w; canvas.SetTool(ToolKind.Window);
                });

            TreeNode st = add(root, "Лестницы", "stairs", null);
            add(st, "Лестничный марш (протянуть)", "stairs", delegate { canvas.SetTool(ToolKind.Stairs); });
            add(st, "Марш 3,0×1,2 м (вертикальный)", "stairs", delegate {
                // A ready-made flight of 3 by 1.2 metres converted through canvas.M2P, with 10
                // steps at angle 90. The horizontal variant differs only by angle 0.
                canvas.StartPaste(new List<Shape> { new StairsShape { Length = canvas.M2P(3f), Width = canvas.M2P(1.2f), Angle = 90, Steps = 10 } });
            });
            add(st, "Марш 3,0×1,2 м (горизонтальный)", "stairs", delegate {
                canvas.StartPaste(new List<Shape> { new StairsShape { Length = canvas.M2P(3f), Width = canvas.M2P(1.2f), Angle = 0, Steps = 10 } });
            });
            add(st, "Двухмаршевая лестница", "stairs", delegate {
                // Two flights grouped on the stairs layer. The second is shifted down by W + 0.6
                // and rotated 180, so it runs back beside the first.
                float L = canvas.M2P(3f), W = canvas.M2P(1.2f);
                canvas.StartPaste(new List<Shape> {
                    new GroupShape { Name = "Двухмаршевая лестница", Layer = LayerNames.Stairs, Children = new List<Shape> {
                        new StairsShape { X = 0, Y = 0, Length = L, Width = W, Steps = 10 },
                        new StairsShape { X = 0, Y = W + 0.6f, Length = L, Width = W, Steps = 10, Angle = 180 }
                    }}
                });
            });

            TreeNode paths = add(root, "Пути эвакуации", "pathmain", null);
            add(paths, "Основной путь", "pathmain", delegate { canvas.SetTool(ToolKind.PathMain); });
            add(paths, "Запасной путь", "pathres", delegate { canvas.SetTool(ToolKind.PathReserve); });

            TreeNode tpl = add(root, "Оформление", "frame", null);
            add(tpl, "Полный комплект оформления", "kit", delegate { InsertFullKit(); });
            add(tpl, "Рамка листа", "frame", delegate { canvas.AddShapes(new[] { TemplateBuilder.Frame(canvas.Doc) }, true); });
            add(tpl, "Заголовок «ПЛАН ЭВАКУАЦИИ»", "header", delegate { canvas.StartPaste(new List<Shape> { TemplateBuilder.Header("Этаж 1") }); });
            // The approval block takes the document's Organization value as it is at the time of
            // the click.
            add(tpl, "Гриф «Утверждаю»", "text", delegate { canvas.StartPaste(new List<Shape> { TemplateBuilder.Approve(canvas.Doc.Organization) }); });
            add(tpl, "Телефоны 01 / 112", "phones", delegate { canvas.StartPaste(new List<Shape> { TemplateBuilder.Phones() }); });
            add(tpl, "Блок «Внимание»", "phones", delegate { canvas.StartPaste(new List<Shape> { TemplateBuilder.Attention() }); });
            add(tpl, "Действия при пожаре", "actions", delegate { canvas.StartPaste(new List<Shape> { TemplateBuilder.ActionsFire() }); });
            add(tpl, "Действия при аварии", "actions", delegate { canvas.StartPaste(new List<Shape> { TemplateBuilder.ActionsAccident() }); });
            add(tpl, "Условные обозначения (авто)", "legend", delegate { canvas.StartPaste(new List<Shape> { TemplateBuilder.Legend(150f) }); });

            // The root and the wall list start expanded.
            root.Expand(); walls.Expand();
            // Only left clicks on nodes carrying an Action do anything. The node is selected
            // explicitly before the action runs, and HideSelection = false keeps it highlighted.
            tplTree.NodeMouseClick += (s, e) => {
                Action act = e.Node.Tag as Action;
                if (act != null && e.Button == MouseButtons.Left) { tplTree.SelectedNode = e.Node; act(); }
            };
        }

        /// <summary>
        /// Builds one node per category in SignLib.Categories order. Each sign node's Tag is its
        /// code, and a left click starts the Sign tool with it.
        /// </summary>
        void FillSignTree() {
            ImageList il = new ImageList { ImageSize = new Size(30, 30), ColorDepth = ColorDepth.Depth32Bit };
            signTree.ImageList = il;
            Font f = new Font("Segoe UI", 9f);
            signTree.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            foreach (string cat in SignLib.Categories) {
                // Keeps the SignLib.All order within each category.
                List<SignDef> list = SignLib.All.Where(d => d.Category == cat).ToList();
                // A category with no signs gets no node and no image.
                if (list.Count == 0) continue;
                // превью категории — первый знак
                il.Images.Add("cat:" + cat, SignLib.SquareIcon(list[0].Code, 30));
                // The category image, added just above, is the first sign's icon. It uses a "cat:"
                // key prefix so it cannot collide with sign-code keys in the same ImageList.
                TreeNode ct = new TreeNode(cat) { ImageKey = "cat:" + cat, SelectedImageKey = "cat:" + cat };
                foreach (SignDef d in list) {
                    il.Images.Add(d.Code, SignLib.SquareIcon(d.Code, 30));
                    ct.Nodes.Add(new TreeNode(d.Code + "  " + d.Name) {
                        NodeFont = f, ImageKey = d.Code, SelectedImageKey = d.Code, Tag = d.Code, ToolTipText = d.Name
                    });
                }
                signTree.Nodes.Add(ct);
            }
            signTree.ShowNodeToolTips = true;
            // Opens the fifth category when there are at least five.
            if (signTree.Nodes.Count > 4) signTree.Nodes[4].Expand();
            signTree.NodeMouseClick += (s, e) => {
                string code = e.Node.Tag as string;
                // Category nodes have no string Tag, so clicks on them only expand or collapse.
                if (code != null && e.Button == MouseButtons.Left) { signTree.SelectedNode = e.Node; StartSign(code); }
            };
        }

        /// <summary>
        /// Any failure while listing user templates is swallowed, leaving the list empty or partly
        /// filled.
        /// </summary>
        void RefreshUserList() {
            userList.Items.Clear();
            try { foreach (string n in TemplateBuilder.UserNames()) userList.Items.Add(n); } catch { }
        }

        void SaveUserTemplate() {
            // When Demo.Block returns true, nothing is saved.
            if (Demo.Block(this, "Сохранение шаблонов")) return;
            if (canvas.Selection.Count == 0) {
                MessageBox.Show(this, "Выделите объекты, которые нужно сохранить как шаблон.", AppTitle);
                return;
            }
            // A cancelled or blank name ends here. The name is trimmed for saving but shown
            // untrimmed in the hint.
            string name = Dialogs.InputText("Шаблон", "Имя шаблона:", "Мой шаблон", false);
            if (string.IsNullOrWhiteSpace(name)) return;
            TemplateBuilder.SaveUser(name.Trim(), canvas.Selection);
            RefreshUserList();
            stHint.Text = "Шаблон «" + name + "» сохранён (вкладка «Мои шаблоны»).";
        }

        void InsertUserTemplate() {
            string name = userList.SelectedItem as string;
            if (name == null) return;
            // If loading fails, the error message is shown and nothing is pasted.
            try { canvas.StartPaste(TemplateBuilder.LoadUser(name)); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, AppTitle); }
        }

        void DeleteUserTemplate() {
            string name = userList.SelectedItem as string;
            if (name == null) return;
            // Deletes only after a Yes answer, then refreshes the list.
            if (MessageBox.Show(this, "Удалить шаблон «" + name + "»?", AppTitle, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            TemplateBuilder.DeleteUser(name);
            RefreshUserList();
        }

        void InsertFullKit() {
            // Adds the whole kit built for the current document in one AddShapes call.
            canvas.AddShapes(TemplateBuilder.FullKit(canvas.Doc), true);
        }

        #endregion

        #region ------------- полотно и события -------------

        /// <summary>
        /// Subscribes to canvas events so the form stays in step with it, and installs the
        /// right-click menu for selections.
        /// </summary>
        void WireCanvas() {
            canvas.SelectionChanged += (s, e) => OnSelection();
            // Document changes refresh the title (modified mark, scale, page size) and the values
            // shown in the property grid.
            canvas.DocChanged += (s, e) => { UpdateTitle(); props.Refresh(); };
            canvas.ToolChanged += (s, e) => {
                foreach (KeyValuePair<ToolKind, ToolStripButton> kv in toolButtons) kv.Value.Checked = (kv.Key == canvas.Tool);
            };
            // The cursor position is converted with canvas.P2M and shown with two decimals.
            canvas.CursorMoved += (p) => stCoords.Text = string.Format("X: {0:0.00} м   Y: {1:0.00} м", canvas.P2M(p.X), canvas.P2M(p.Y));
            // Shows canvas.Zoom / 3.78 × 100 without decimals. A Zoom of 3.78 shows 100%, and 7.56
            // shows 200%.
            canvas.ViewChanged += (s, e) => stZoom.Text = "Масштаб: " + (canvas.Zoom / 3.78f * 100f).ToString("0") + "%";
            canvas.Hint += (h) => stHint.Text = h;
            // Mode flags changed inside the canvas are copied back to the buttons.
            canvas.TogglesChanged += (s, e) => SyncToggles();

            ContextMenuStrip cm = new ContextMenuStrip { Renderer = new FlatRenderer(), ImageScalingSize = new Size(20, 20) };
            cm.Items.Add("Копировать", Icons.Get("copy", 20), (s, e) => canvas.CopySelection());
            cm.Items.Add("Дублировать", Icons.Get("paste", 20), (s, e) => canvas.Duplicate());
            cm.Items.Add("Повернуть на 90°", Icons.Get("rotate", 20), (s, e) => canvas.RotateSelection(90));
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Сгруппировать", Icons.Get("group", 20), (s, e) => canvas.Group());
            cm.Items.Add("Разгруппировать", Icons.Get("ungroup", 20), (s, e) => canvas.Ungroup());
            ToolStripMenuItem align = new ToolStripMenuItem("Выровнять", Icons.Get("alignch", 20));
            align.DropDownItems.Add("По левому краю", Icons.Get("alignl", 20), (s, e) => canvas.AlignSelection(AlignMode.Left));
            align.DropDownItems.Add("По центру (гориз.)", Icons.Get("alignch", 20), (s, e) => canvas.AlignSelection(AlignMode.CenterH));
            align.DropDownItems.Add("По правому краю", Icons.Get("alignr", 20), (s, e) => canvas.AlignSelection(AlignMode.Right));
            align.DropDownItems.Add("По верхнему краю", Icons.Get("alignt", 20), (s, e) => canvas.AlignSelection(AlignMode.Top));
            align.DropDownItems.Add("По середине (верт.)", Icons.Get("alignm", 20), (s, e) => canvas.AlignSelection(AlignMode.Middle));
            align.DropDownItems.Add("По нижнему краю", Icons.Get("alignb", 20), (s, e) => canvas.AlignSelection(AlignMode.Bottom));
            align.DropDownItems.Add("Распределить по горизонтали", Icons.Get("disth", 20), (s, e) => canvas.DistributeSelection(true));
            align.DropDownItems.Add("Распределить по вертикали", Icons.Get("distv", 20), (s, e) => canvas.DistributeSelection(false));
            cm.Items.Add(align);
            cm.Items.Add("На передний план", Icons.Get("front", 20), (s, e) => canvas.BringSelectionToFront());
            cm.Items.Add("На задний план", Icons.Get("back", 20), (s, e) => canvas.SendSelectionToBack());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Сохранить как шаблон...", Icons.Get("template", 20), (s, e) => SaveUserTemplate());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Удалить", Icons.Get("delete", 20), (s, e) => canvas.DeleteSelection());
            canvas.SelectionMenu = cm;
        }

        /// <summary>
        /// Sets the width of the grid's name column through non-public members reached by
        /// reflection: a gridView field and its MoveSplitterTo method. If either is missing or
        /// throws, the exception is swallowed and the width stays unchanged.
        /// </summary>
        static void SetLabelWidth(PropertyGrid g, int w) {
            try {
                System.Reflection.FieldInfo fi = typeof(PropertyGrid).GetField("gridView",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                object view = fi.GetValue(g);
                view.GetType().GetMethod("MoveSplitterTo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(view, new object[] { w });
            } catch { }
        }

        /// <summary>
        /// A combo entry wrapping one shape. ToString supplies the shown text, which is the shape's
        /// Kind.
        /// </summary>
        class ShapeItem {
            public Shape Shape;
            public override string ToString() { return Shape.Kind; }
        }

        /// <summary>
        /// Rebuilds the combo and feeds the grid for the current selection. No shapes shows the
        /// document, one shape shows it alone, and several are passed together so the grid shows
        /// their common properties.
        /// </summary>
        void OnSelection() {
            propCombo.Items.Clear();
            List<Shape> sel = canvas.Selection;
            if (sel.Count == 0) {
                props.SelectedObject = canvas.Doc;
                propCombo.Items.Add("Документ (лист)");
                // Setting SelectedIndex raises SelectedIndexChanged, but that handler only acts
                // when more than one shape is selected.
                propCombo.SelectedIndex = 0;
            } else if (sel.Count == 1) {
                props.SelectedObject = sel[0];
                propCombo.Items.Add(new ShapeItem { Shape = sel[0] });
                propCombo.SelectedIndex = 0;
            } else {
                propCombo.Items.Add("Выделено объектов: " + sel.Count);
                foreach (Shape sh in sel) propCombo.Items.Add(new ShapeItem { Shape = sh });
                // Entry 0 here is the count string, so selecting it does not narrow the grid.
                // SelectedObjects then receives the full selection.
                propCombo.SelectedIndex = 0;
                props.SelectedObjects = sel.Cast<object>().ToArray();
            }
            // With nothing selected, the hint keeps its previous text.
            if (sel.Count > 0) stHint.Text = sel.Count == 1 ? sel[0].Kind : "Выделено объектов: " + sel.Count;
            // The 150-pixel name column is re-applied after every change of the grid's objects.
            SetLabelWidth(props, 150);
        }

        /// <summary>
        /// Returning true marks a key as handled, so the focused control never sees it. Keys not
        /// matched by either switch go to the base class and on to the focused control.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            bool textFocus = ActiveControlIsText();
            // в текстовых полях сочетания ввода не перехватываются
            if (!textFocus) {
                switch (keyData) {
                    case Keys.Control | Keys.Z: canvas.Undo(); return true;
                    case Keys.Control | Keys.Y:
                    // Ctrl+Y and Ctrl+Shift+Z both redo.
                    case Keys.Control | Keys.Shift | Keys.Z: canvas.Redo(); return true;
                    case Keys.Control | Keys.C: canvas.CopySelection(); return true;
                    case Keys.Control | Keys.X: canvas.CutSelection(); return true;
                    case Keys.Control | Keys.V: canvas.PasteClipboard(); return true;
                    case Keys.Control | Keys.D: canvas.Duplicate(); return true;
                    // Select All switches to the Select tool first.
                    case Keys.Control | Keys.A: canvas.SetTool(ToolKind.Select); canvas.SelectAll(); return true;
                    case Keys.Control | Keys.G: canvas.Group(); return true;
                    case Keys.Control | Keys.Shift | Keys.G: canvas.Ungroup(); return true;
                    case Keys.Home: canvas.FitAll(); return true;
                }
            }
            // File shortcuts run even while the focus is in a text field.
            switch (keyData) {
                case Keys.Control | Keys.N: NewDoc(); return true;
                case Keys.Control | Keys.O: OpenDialog(); return true;
                case Keys.Control | Keys.S: Save(false); return true;
                case Keys.Control | Keys.Shift | Keys.S: Save(true); return true;
                case Keys.Control | Keys.P: Print(1, 1, false); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Follows nested ContainerControl.ActiveControl links down to the innermost focused
        /// control, then decides whether that control takes typed text.
        /// </summary>
        bool ActiveControlIsText() {
            Control c = ActiveControl;
            while (c is ContainerControl && ((ContainerControl)c).ActiveControl != null) c = ((ContainerControl)c).ActiveControl;
            if (c == canvas) return false;                       // полотно — обрабатывает ввод само
            // The PropertyGrid's inner editing view is matched by a type name containing
            // "GridView", since no typed reference to it is used here.
            return c is TextBoxBase || c is ComboBox || c is NumericUpDown ||
                   (c != null && c.GetType().FullName.Contains("GridView")) || c is PropertyGrid;
        }

        #endregion

        #region ------------- файлы -------------

        /// <summary>
        /// Shows the same name in three places: the window caption, the document bar (with scale
        /// and page size) and the status label. For a new modified plan the caption reads AppTitle
        /// + " - [Новый план *]".
        /// </summary>
        void UpdateTitle() {
            string name = filePath == null ? "Новый план" : Path.GetFileName(filePath);
            Text = AppTitle + " - [" + name + (canvas.Modified ? " *" : "") + "]";
            docTab.Text = "📄  " + name + (canvas.Modified ? " *" : "") +
                          "      Масштаб 1:" + canvas.Doc.Scale +
                          "   Лист " + canvas.Doc.PageWidth + "×" + canvas.Doc.PageHeight + " мм";
            stFile.Text = name;
        }

        bool ConfirmLoss() {
            // несохранённые изменения не запрашиваются — просто продолжение работы, без диалогов
            return true;
        }

        /// <summary>
        /// Makes d the canvas document and resets the view: Select tool, title, property grid and
        /// fit to page. path becomes filePath, which is null for documents with no file.
        /// </summary>
        void SetDoc(PlanDocument d, string path) {
            filePath = path;
            canvas.SetDocument(d);
            canvas.SetTool(ToolKind.Select);
            UpdateTitle();
            OnSelection();
            canvas.FitAll();
            // FitAll is queued again to run after pending messages. BeginInvoke needs a window
            // handle, so this second call is skipped before the handle exists.
            if (IsHandleCreated) BeginInvoke((Action)(() => canvas.FitAll()));
        }

        void NewDoc() {
            if (!ConfirmLoss()) return;
            PlanDocument d = new PlanDocument();
            // Current is assigned before the kit shapes are built for d.
            PlanDocument.Current = d;
            // A new plan starts with the full decoration kit already placed.
            d.Shapes.AddRange(TemplateBuilder.FullKit(d));
            SetDoc(d, null);
            stHint.Text = "Новый план. Нарисуйте стены (вкладка «Редактор») или вставьте подложку (скан плана БТИ / DXF).";
        }

        void NewSample() {
            // The sample has no file path, so a later Save asks for a name.
            SetDoc(SampleBuilder.Build(), null);
            stHint.Text = "Открыт пример плана эвакуации. Выделяйте объекты щелчком, свойства — слева, знаки и шаблоны — справа.";
        }

        /// <summary>
        /// The chosen file's extension decides how it is opened, whichever filter was active.
        /// </summary>
        void OpenDialog() {
            if (!ConfirmLoss()) return;
            using (OpenFileDialog d = new OpenFileDialog {
                Filter = "План эвакуации (*.evp)|*.evp|Чертёж DXF (*.dxf)|*.dxf|Все файлы|*.*"
            }) {
                // Cancelling the dialog leaves the current plan untouched.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                if (Path.GetExtension(d.FileName).ToLowerInvariant() == ".dxf") {
                    // DXF открываем как подложку на новом пустом плане
                    PlanDocument doc = new PlanDocument();
                    PlanDocument.Current = doc;
                    SetDoc(doc, null);
                    ImportDxfFile(d.FileName, new RectangleF(10, 10, doc.PageWidth - 20, doc.PageHeight - 20));
                } else {
                    OpenFile(d.FileName);
                }
            }
        }

        void OpenFile(string path) {
            // SetDoc runs only if Load returns, so a failed load keeps the current plan open and
            // shows the error.
            try { SetDoc(PlanDocument.Load(path), path); }
            catch (Exception ex) { MessageBox.Show(this, "Не удалось открыть файл:\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Returns true only when the file was written. Plain Save reuses filePath; Save As, or a
        /// plan with no file, shows a dialog.
        /// </summary>
        bool Save(bool saveAs) {
            if (Demo.Block(this, "Сохранение")) return false; // демо-версия: открыть и проверить можно, сохранить — нет
            string path = filePath;
            if (saveAs || path == null) {
                // The suggested name is the current file name, or a default name for plans without
                // a file.
                using (SaveFileDialog d = new SaveFileDialog {
                    Filter = "План эвакуации (*.evp)|*.evp",
                    FileName = path == null ? "План эвакуации.evp" : Path.GetFileName(path)
                }) {
                    if (d.ShowDialog(this) != DialogResult.OK) return false;
                    path = d.FileName;
                }
            }
            // filePath and the modified flag change only after Doc.Save succeeds, so a failed Save
            // As keeps the previous path and the modified mark.
            try { canvas.Doc.Save(path); filePath = path; canvas.Modified = false; UpdateTitle(); stHint.Text = "Сохранено: " + path; return true; }
            catch (Exception ex) { MessageBox.Show(this, "Ошибка сохранения:\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        }

        /// <summary>
        /// Reads the image file and decodes it once to learn its pixel size. It then either fits
        /// the image to the page or hands it to the Image tool for placement with the mouse. The
        /// shape keeps the raw file bytes, not the decoded image.
        /// </summary>
        void InsertImage() {
            using (OpenFileDialog d = new OpenFileDialog {
                Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|Все файлы|*.*"
            }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try {
                    byte[] bytes = File.ReadAllBytes(d.FileName);
                    Size size;
                    // The decoded image and its stream are disposed right after Size is read.
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (Image img = Image.FromStream(ms)) {
                        size = img.Size;
                    }
                    PlanDocument doc = canvas.Doc;
                    DialogResult how = MessageBox.Show(this,
                        "Вписать изображение во весь лист?\n\n" +
                        "«Да» — вписать автоматически.\n«Нет» — указать область мышью.",
                        AppTitle, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    // Cancel ends here with nothing added.
                    if (how == DialogResult.Cancel) return;

                    if (how == DialogResult.Yes) {
                        // The fit area is the page inset by 15 at the sides, 40 at the top and 80
                        // at the bottom. The smaller ratio keeps the aspect, then the image is
                        // centred. For a 420 × 297 page and a 2000 × 1000 image: area 390 × 177 at
                        // (15, 40), s = min(0.195, 0.177) = 0.177, size 354 × 177, X = 15 + 18 =
                        // 33, Y = 40.
                        RectangleF r = new RectangleF(15, 40, doc.PageWidth - 30, doc.PageHeight - 120);
                        float s = Math.Min(r.Width / size.Width, r.Height / size.Height);
                        ImageShape sh = new ImageShape { Data = bytes, W = size.Width * s, H = size.Height * s };
                        sh.X = r.X + (r.Width - sh.W) / 2f;
                        sh.Y = r.Y + (r.Height - sh.H) / 2f;
                        canvas.AddShapes(new[] { sh }, true);
                        stHint.Text = "Подложка вставлена. Обведите стены инструментом «Стена», затем заблокируйте подложку кнопкой «Блокировать».";
                    } else {
                        // The Image tool receives the bytes and the pixel size, and the user drags
                        // out the area.
                        canvas.PendingImage = bytes;
                        canvas.PendingImageSize = size;
                        canvas.SetTool(ToolKind.Image);
                    }
                } catch (Exception ex) {
                    MessageBox.Show(this, "Не удалось загрузить изображение:\n" + ex.Message, AppTitle);
                }
            }
        }

        // блокировка растровых подложек: заблокированные не выделяются и не сдвигаются
        void ToggleImageLock() {
            // Only top-level document shapes are examined, so images inside groups are not
            // affected.
            List<ImageShape> imgs = canvas.Doc.Shapes.OfType<ImageShape>().ToList();
            if (imgs.Count == 0) { stHint.Text = "На плане нет растровых подложек."; return; }
            // If any image is unlocked, all become locked; only when every one is locked are they
            // all unlocked. With two images, one of them locked, both end up locked.
            bool lockAll = imgs.Any(i => !i.Locked);
            foreach (ImageShape i in imgs) i.Locked = lockAll;
            // Images are removed from the selection so a just-locked one does not stay selected.
            // OnSelection then refreshes the grid before Commit.
            canvas.Selection.RemoveAll(s => s is ImageShape);
            OnSelection();
            canvas.Commit();
            stHint.Text = lockAll ? "Подложки заблокированы — они не выделяются и не сдвигаются."
                                  : "Подложки разблокированы.";
        }

        /// <summary>
        /// Imports into the same area used for fitting raster images: the page inset by 15 at the
        /// sides, 40 on top and 80 below.
        /// </summary>
        void ImportDxf() {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "Чертёж DXF (*.dxf)|*.dxf" }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                PlanDocument doc = canvas.Doc;
                ImportDxfFile(d.FileName, new RectangleF(15, 40, doc.PageWidth - 30, doc.PageHeight - 120));
            }
        }

        /// <summary>
        /// The whole drawing arrives as one GroupShape added to the current document. The finally
        /// block restores the normal cursor whether the import succeeds or fails.
        /// </summary>
        void ImportDxfFile(string path, RectangleF area) {
            try {
                Cursor = Cursors.WaitCursor;
                GroupShape g = DxfImport.Import(path, area);
                canvas.AddShapes(new[] { g }, true);
                stHint.Text = "Импортировано объектов: " + g.Children.Count + ". Группу можно разгруппировать (Ctrl+Shift+G).";
            } catch (Exception ex) {
                MessageBox.Show(this, "Ошибка импорта DXF:\n" + ex.Message, AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally { Cursor = Cursors.Default; }
        }

        #endregion

        #region ------------- экспорт и печать -------------

        /// <summary>
        /// A filePath of "floor1.evp" with ".pdf" gives "floor1.pdf". With no file, the base name
        /// is "План эвакуации".
        /// </summary>
        string DefaultName(string ext) {
            return (filePath == null ? "План эвакуации" : Path.GetFileNameWithoutExtension(filePath)) + ext;
        }

        /// <summary>
        /// pdf selects PDF output; otherwise a raster image is written. The DPI and monochrome
        /// choice come from a dialog, and cancelling either dialog ends without exporting.
        /// </summary>
        void ExportImage(bool pdf) {
            if (Demo.Block(this, "Экспорт")) return;
            int dpi; bool mono;
            if (!Dialogs.AskDpi(pdf ? "Экспорт в PDF" : "Экспорт в изображение", out dpi, out mono)) return;
            using (SaveFileDialog d = new SaveFileDialog {
                Filter = pdf ? "PDF (*.pdf)|*.pdf" : "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|BMP (*.bmp)|*.bmp",
                FileName = DefaultName(pdf ? ".pdf" : ".png")
            }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try {
                    Cursor = Cursors.WaitCursor;
                    if (pdf) Exporter.SavePdf(canvas.Doc, d.FileName, dpi, mono);
                    else Exporter.SaveImage(canvas.Doc, d.FileName, dpi, mono);
                    stHint.Text = "Экспортировано: " + d.FileName;
                } catch (Exception ex) {
                    MessageBox.Show(this, "Ошибка экспорта:\n" + ex.Message, AppTitle);
                } finally { Cursor = Cursors.Default; }
            }
        }

        void ExportDxf() {
            if (Demo.Block(this, "Экспорт в DXF")) return;
            using (SaveFileDialog d = new SaveFileDialog {
                Filter = "DXF (*.dxf)|*.dxf", FileName = DefaultName(".dxf")
            }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try { DxfWriter.Export(canvas.Doc, d.FileName); stHint.Text = "Экспортировано в DXF: " + d.FileName; }
                catch (Exception ex) { MessageBox.Show(this, "Ошибка экспорта:\n" + ex.Message, AppTitle); }
            }
        }

        /// <summary>
        /// Prepares a printer for the page split into cols × rows sheets. Tiled output asks for A4
        /// and picks the orientation from one tile's shape. A single sheet asks for A3 when either
        /// page side exceeds 400, else A4. If the printer lacks that size, its default stays.
        /// </summary>
        PlanPrinter MakePrinter(int cols, int rows, bool mono) {
            PlanPrinter pp = new PlanPrinter(canvas.Doc) { Cols = cols, Rows = rows, Mono = mono };
            // листы по возможности формата А4
            if (cols * rows > 1) {
                PaperSize A4 = pp.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(s => s.Kind == PaperKind.A4);
                if (A4 != null) pp.DefaultPageSettings.PaperSize = A4;
                // Width-to-height ratio of one tile: (PageWidth / cols) ÷ (PageHeight / rows). A
                // 420 × 297 page in 2 × 1 tiles gives 420 / 594 ≈ 0.71, so portrait. In 1 × 2
                // tiles it gives 840 / 297 ≈ 2.83, so landscape.
                float ratio = (canvas.Doc.PageWidth * rows) / (canvas.Doc.PageHeight * cols);
                pp.DefaultPageSettings.Landscape = ratio > 1;
            } else {
                // A 420 × 297 page asks for A3; a 297 × 210 page asks for A4.
                PaperKind want = canvas.Doc.PageWidth > 400 || canvas.Doc.PageHeight > 400 ? PaperKind.A3 : PaperKind.A4;
                PaperSize ps = pp.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(s => s.Kind == want);
                if (ps != null) pp.DefaultPageSettings.PaperSize = ps;
            }
            return pp;
        }

        /// <summary>
        /// Shows the plan in a print preview. Any exception while building or showing it is
        /// reported in a message box.
        /// </summary>
        void Preview(int cols, int rows, bool mono) {
            if (Demo.Block(this, "Печать")) return;
            try {
                using (PlanPrinter pp = MakePrinter(cols, rows, mono))
                using (PrintPreviewDialog pv = new PrintPreviewDialog { Document = pp, Width = 1100, Height = 800, UseAntiAlias = true, Text = "Предварительный просмотр" }) {
                    // Preview columns and rows are set only for multi-sheet layouts, capped at 4
                    // columns and 3 rows. A single sheet keeps the preview's own layout.
                    if (cols * rows > 1) pv.PrintPreviewControl.Columns = Math.Min(cols, 4);
                    if (cols * rows > 1) pv.PrintPreviewControl.Rows = Math.Min(rows, 3);
                    pv.ShowDialog(this);
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "Печать недоступна:\n" + ex.Message, AppTitle);
            }
        }

        void Print(int cols, int rows, bool mono) {
            if (Demo.Block(this, "Печать")) return;
            try {
                using (PlanPrinter pp = MakePrinter(cols, rows, mono))
                using (PrintDialog dlg = new PrintDialog { Document = pp, UseEXDialog = true }) {
                    // Printing starts only after OK in the print dialog.
                    if (dlg.ShowDialog(this) == DialogResult.OK) pp.Print();
                }
            } catch (Exception ex) {
                MessageBox.Show(this, "Ошибка печати:\n" + ex.Message, AppTitle);
            }
        }

        /// <summary>
        /// Asks for the tile counts and monochrome, then opens the preview rather than printing
        /// directly. The standard preview window provides its own print button.
        /// </summary>
        void PrintTiles() {
            if (Demo.Block(this, "Печать")) return;
            int c, r; bool mono;
            if (!Dialogs.AskTiles(out c, out r, out mono)) return;
            Preview(c, r, mono);
        }

        /// <summary>
        /// Shows a fixed help text listing the main shortcuts.
        /// </summary>
        void About() {
            MessageBox.Show(this,
                "План эвакуации 1.0\n\n" +
                "Редактор поэтажных планов эвакуации по ГОСТ 34428-2018 / ГОСТ 12.4.026.\n\n" +
                "Горячие клавиши:\n" +
                "  Esc — выбор / отмена,  Enter — завершить полилинию\n" +
                "  Del — удалить,  R — повернуть на 90°,  стрелки — сдвиг (Shift ×10)\n" +
                "  Ctrl+Z / Ctrl+Y — отмена / возврат\n" +
                "  Ctrl+C / Ctrl+V / Ctrl+D — копировать / вставить / дублировать\n" +
                "  Ctrl+G / Ctrl+Shift+G — группа / разгруппировать\n" +
                "  F3 привязка, F7 сетка, F8 орто, F9 шаг сетки, F11 отслеживание\n" +
                "  Колесо — масштаб, средняя кнопка — панорама, Home — весь лист\n\n" +
                "При рисовании стен и путей длину сегмента (в метрах) можно набрать с клавиатуры и нажать Enter.",
                "О программе", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // ConfirmLoss returns true, so closing is never cancelled here.
            if (!ConfirmLoss()) { e.Cancel = true; }
            base.OnFormClosing(e);
        }

        #endregion
    }
}
