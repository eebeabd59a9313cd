/*
 * Builds placeable plan decorations and manages user templates stored as files. Each builder lays
 * out its block around a local origin (0,0) and groups the parts with Grp, which moves any
 * Draw-layer part to the Design layer. FullKit then shifts every block to a page position derived
 * from PageWidth and PageHeight. The user-template methods save clones of shapes into a fresh
 * PlanDocument written as a .evt file under UserDir. They list those files by name, load their
 * shapes back, or delete them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

namespace EvacPlan
{
    /// <summary>Построитель размещаемых деталей планов:
    /// оформление, действия при пожаре и ЧС, условные обозначения — с настройкой текстов.</summary>
    public static class TemplateBuilder
    {
        /// <summary>
        /// Used only for the page frame.
        /// </summary>
        static readonly Color Navy = Color.FromArgb(20, 40, 120);

        /// <summary>
        /// Defaults to left alignment and black text when no colour is given.
        /// </summary>
        static TextShape T(string text, float x, float y, float h, bool bold=false,
                           TextAlign al=TextAlign.Влево, Color? col=null)
        {
            return new TextShape { Text=text, X=x, Y=y, Height=h, Bold=bold, Align=al, Color=col??Color.Black };
        }
        /// <summary>
        /// Every rectangle made here is filled and put on the Design layer. The call sites pass
        /// lw=0 where the white inner boxes are meant to have no visible outline.
        /// </summary>
        static RectShape R(float x,float y,float w,float h,Color fill,Color line,float lw=0.3f)
        { return new RectShape { X=x,Y=y,W=w,H=h, Filled=true, FillColor=fill, Color=line, LineWidth=lw, Layer=LayerNames.Design }; }
        /// <summary>
        /// Only shapes on Draw are relayered; shapes already on another layer keep it.
        /// </summary>
        static GroupShape Grp(string name, params Shape[] s)
        {
            var g = new GroupShape { Name=name };
            foreach (var x in s) { if (x.Layer==LayerNames.Draw) x.Layer=LayerNames.Design; g.Children.Add(x); }
            return g;
        }

        /// <summary>Рамка с отступом 5 мм от края страницы.</summary>
        public static RectShape Frame(PlanDocument d)
        {
            // Subtracting 10 gives a 5-unit margin on both sides; on a 420-wide page, for example,
            // W is 410.
            return new RectShape { X=5,Y=5,W=d.PageWidth-10,H=d.PageHeight-10,
                                   Color=Navy, LineWidth=1.4f, Layer=LayerNames.Design };
        }

        /// <summary>Заголовок по центру (координаты — центр текста).</summary>
        public static GroupShape Header(string floor="Этаж 1")
        {
            // Both lines are centred on x=0, so FullKit can place the group with Move(PageWidth/2,
            // …). The floor line sits 10.5 below the title.
            return Grp("Заголовок",
                T("ПЛАН ЭВАКУАЦИИ", 0, 0, 8, true, TextAlign.По_центру),
                T(floor, 0,10.5f, 5.5f, true, TextAlign.По_центру));
        }

        /// <summary>Штамп «УТВЕРЖДАЮ» (правый верхний угол; координаты — правый-верхний угол текста).</summary>
        public static GroupShape Approve(string org)
        {
            // Both lines are right-aligned at x=0, so the group's origin is its right edge;
            // FullKit moves it to PageWidth−12.
            return Grp("Утверждаю",
                T("УТВЕРЖДАЮ", 0, 0, 2.4f, true, TextAlign.Вправо),
                T("Руководитель "+org+"\n_____________ И.О. Фамилия\n«___» ____________ 20__ г.",
                  0, 3.4f, 2.1f, false, TextAlign.Вправо));
        }

        /// <summary>Блок телефонов (левый верхний).
        /// Координаты — левый-верхний угол блока.</summary>
        public static GroupShape Phones()
        {
            // The block is 52 × 22. The white boxes start at x=30 and are 19 wide, so the numbers
            // are centred at 39.5. The labels are centred at 14, in the red area left of the
            // boxes.
            var red = SignLib.Red;
            return Grp("Телефоны",
                R(0,0,52,22,red,red,0.3f),
                T("при пожаре\nзвонить", 14,1.6f, 2.7f, false, TextAlign.По_центру, Color.White),
                R(30,1.5f,19,8.5f, Color.White, Color.White,0), T("01", 39.5f,1.6f, 6.5f, true, TextAlign.По_центру, red),
                T("с мобильного\nтелефона", 14,12f, 2.7f, false, TextAlign.По_центру, Color.White),
                R(30,12f,19,8.5f, Color.White, Color.White,0), T("112", 39.5f,12.1f, 6.5f, true, TextAlign.По_центру, red));
        }

        /// <summary>Плашка «Внимание». Координаты — левый-верхний угол.</summary>
        public static GroupShape Attention()
        {
            // Its title is centred at 31, half of the 62 width.
            var red = SignLib.Red;
            return Grp("Внимание",
                R(0,0,62,22,red,red,0.3f),
                T("ВНИМАНИЕ", 31,1.2f, 3.8f, true, TextAlign.По_центру, Color.White),
                T("1. Сориентируйтесь на плане.\n2. Определите своё местонахождение.\n3. При пожаре или аварии действуйте\n    по инструкции.",
                  3,6.5f, 2.3f, false, TextAlign.Влево, Color.White));
        }

        /// <summary>Общий построитель блоков «Действия при …»
        /// (пронумерованные строки с пиктограммами).</summary>
        static GroupShape ActionsBlock(string name, string title, string[] nums,
            string[] heads, string[] texts, string[] signs)
        {
            // Rows share the height left below the two heading lines. heads, texts and signs are
            // indexed by the row number r, so each must have at least nums.Length entries.
            float width=88, height=64;
            var items = new List<Shape>
            {
                R(0,0,width,height, Color.White, Color.Black,0.35f),
                T(title, width/2f,1.5f, 3.4f, true, TextAlign.По_центру),
                T("Сохранять спокойствие!", width/2f,6.2f, 3f, true, TextAlign.По_центру, SignLib.Red)
            };
            // With three rows, rowH = (64 − 12) / 3 ≈ 17.33. Rows then run from 11.5 to 63.5,
            // inside the 64-high frame.
            float rowTop=11.5f, rowH=(height-12f)/nums.Length;
            for (int r=0;r<nums.Length;r++)
            {
                float y=rowTop+r*rowH;
                items.Add(new LineShape(new PointF(1,y),new PointF(width-1,y))
                    { LineWidth=0.15f, Color=Color.Gray, Layer=LayerNames.Design });
                items.Add(T(nums[r], 2,y+1.5f, 7, true));
                items.Add(T(heads[r], 8,y+1.2f, 2.3f, true));
                // The pictogram is centred vertically in its row. Min(8, rowH−3) caps its size at
                // 8; with three rows it is 8, and it shrinks only when rows get lower than 11.
                items.Add(new SignShape { Code=signs[r], X=37,Y=y+rowH/2, Size=Math.Min(8,rowH-3),
                                          Layer=LayerNames.Design });
                items.Add(T(texts[r], 43,y+1.2f, 1.9f));
            }
            return Grp(name, items.ToArray());
        }

        /// <summary>Блок «Действия при пожаре»:
        /// таблица 88×64 мм с разделителями и пиктограммами.</summary>
        public static GroupShape ActionsFire()
        {
            string name = "Действия при пожаре";
            string title = "ДЕЙСТВИЯ ПРИ ПОЖАРЕ";
            var nums  = new[] { "1","2","3" };
            var heads = new[] { "Сообщить по\nтелефону:\n01 или 112", "Эвакуировать\nлюдей", "По возможности\nпринять меры\nпо тушению" };
            var texts = new[] { "– адрес объекта;\n– место возникновения\n  пожара;\n– свою фамилию.",
                                "– предупредить людей;\n– использовать ближайшие\n  эвакуационные выходы\n  согласно плану.",
                                "– использовать первичные\n  средства пожаротушения;\n– обесточить помещение." };
            // The three sign codes line up with the three rows in order.
            return ActionsBlock(name, title, nums, heads, texts, new[] { "F05", "E01-01", "F04" });
        }

        /// <summary>Блок «Действия при аварии».</summary>
        public static GroupShape ActionsAccident()
        {
            string name = "Действия при аварии";
            string title = "ДЕЙСТВИЯ ПРИ АВАРИИ";
            var nums  = new[] { "1","2","3" };
            var heads = new[] { "Сообщить по\nтелефону:\n01 или 112", "Локализовать\nаварию", "Эвакуировать\nлюдей" };
            var texts = new[] { "– что случилось;\n– адрес и место аварии;\n– свою фамилию.",
                                "– отключить электро-\n  и газоснабжение;\n– обозначить место\n  аварии.",
                                "– указать путь к\n  ближайшему выходу;\n– помочь пострадавшим." };
            return ActionsBlock(name, title, nums, heads, texts, new[] { "F05", "W09", "E01-02" });
        }

        /// <summary>Таблица условных обозначений заданной ширины.</summary>
        public static LegendShape Legend(float width=150)
        {
            return new LegendShape { Width=width };
        }

        /// <summary>Полный набор для этажа: рамка + шапка + 2 блока действий + условные обозначения.</summary>
        public static List<Shape> FullKit(PlanDocument d)
        {
            var items = new List<Shape>();
            items.Add(Frame(d));
            // Header, Approve, Phones and Attention share the top line at y=10. Phones (x 12..64)
            // and Attention (x 68..130) sit side by side without overlap.
            var hdr = Header();         hdr.Move(d.PageWidth/2, 10); items.Add(hdr);
            // Reads d.Organization now, so the stamp text is fixed with whatever value the
            // document holds at this call.
            var ap  = Approve(d.Organization); ap.Move(d.PageWidth-12, 10); items.Add(ap);
            var ph  = Phones();         ph.Move(12, 10); items.Add(ph);
            var at  = Attention();      at.Move(68, 10); items.Add(at);
            // The 64-high action blocks end at PageHeight−11, just above the footer line at
            // PageHeight−9.5.
            float blockY = d.PageHeight-75;
            var af  = ActionsFire();    af.Move(12, blockY); items.Add(af);
            // The fire block covers x 12..100 and this one 104..192, so the legend starts at 200.
            // Its width PageWidth−214 puts its right edge at PageWidth−14.
            var aa  = ActionsAccident();aa.Move(104,blockY); items.Add(aa);
            var lg  = Legend(d.PageWidth-214);
            lg.X=200; lg.Y=blockY; lg.Columns=3; lg.RowHeight=6;
            items.Add(lg);
            items.Add(T("План разработан в программе «План эвакуации»",
                d.PageWidth-12, d.PageHeight-9.5f, 1.8f, false, TextAlign.Вправо, Color.Gray));
            return items;
        }

        // ============ Пользовательские шаблоны в %AppData%\EvacPlan\Templates ============
        public static string UserDir
        {
            get
            {
                // The directory is created on every read, so callers can use the path without
                // checking; CreateDirectory does nothing if it already exists.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                          "EvacPlan", "Templates");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Сохранить выбранные объекты как пользовательский шаблон.</summary>
        public static void SaveUser(string name, IEnumerable<Shape> shapes)
        {
            var doc = new PlanDocument();
            // Clones are stored, so the template shares no shape objects with the plan being
            // edited.
            foreach (var s in shapes) doc.Shapes.Add(s.Clone());
            // Characters that are invalid in file names become '_', so the stored name can differ
            // from the name given.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            doc.Save(Path.Combine(UserDir, name + ".evt"));
        }

        /// <summary>
        /// Returns file names without the .evt extension, sorted with the default string comparer.
        /// These are the names LoadUser and DeleteUser expect.
        /// </summary>
        public static List<string> UserNames()
        {
            var list = new List<string>();
            foreach (string f in Directory.GetFiles(UserDir, "*.evt"))
                list.Add(Path.GetFileNameWithoutExtension(f));
            list.Sort();
            return list;
        }
        public static List<Shape> LoadUser(string name)
        {
            // The name is not sanitised here, unlike in SaveUser, so it must be a stored name such
            // as one from UserNames.
            return PlanDocument.Load(Path.Combine(UserDir, name + ".evt")).Shapes;
        }
        public static void DeleteUser(string name)
        {
            // File.Delete does not throw when the file is absent, so deleting an unknown name does
            // nothing.
            File.Delete(Path.Combine(UserDir, name + ".evt"));
        }
    }
}
