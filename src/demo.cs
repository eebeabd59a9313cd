/*
 * Blocks the save, export and print paths of the demo build and draws its watermark. Paths that
 * ask the user call Block, which shows the purchase dialog from ShowBuy and always returns true.
 * Paths that run without a prompt call Guard, which always throws. Watermark is separate from the
 * dialog: it paints over a Graphics the caller supplies and then restores that Graphics' state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EvacPlan
{
    /// <summary>
    /// Демо-режим: все инструменты работают, но сохранение, экспорт (PDF/DXF/изображения/отчёт)
    /// и печать заблокированы. Продукция — для покупки полной версии.
    /// </summary>
    public static class Demo
    {
        public const bool On = true;                       // демо-версия
        public const string Product = "Orion План эвакуации";
        public const string BuyUrl = "https://orion-soft.example/kupit/?p=evac";

        /// <summary>
        /// Returns true, meaning the caller's action is blocked, but only after the modal dialog
        /// has closed.
        /// </summary>
        public static bool Block(IWin32Window owner, string what)
        {
            ShowBuy(owner, what);
            return true;
        }

        /// <summary>Защита для экспортных путей, которые не спрашивают пользователя (генерация отчёта).</summary>
        public static void Guard()
        {
            throw new InvalidOperationException(
                "Демо-версия: сохранение и экспорт доступны в полной версии — " + BuyUrl);
        }

        public static void OpenBuyPage()
        {
            // If no handler can be started for the address, the exception is swallowed and the
            // address is shown in a message box instead, so the user can still reach it.
            try { System.Diagnostics.Process.Start(BuyUrl); }
            catch { MessageBox.Show("Откройте в браузере: " + BuyUrl, Product); }
        }

        public static void ShowBuy(IWin32Window owner, string what = null)
        {
            using (var f = new Form())
            {
                f.Text = Product + " — демо-версия";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                f.ClientSize = new Size(470, 210);
                f.Font = new Font("Segoe UI", 9.5f);
                f.ShowInTaskbar = false;
                f.BackColor = Color.White;
                var head = new Label { Text = string.IsNullOrEmpty(what) ? "Доступно в полной версии" : what + " — в полной версии",
                    Font = new Font("Segoe UI", 12.5f, FontStyle.Bold), AutoSize = false, Left = 20, Top = 18, Width = 430, Height = 28 };
                var body = new Label { Text = "Это демо-версия для знакомства с программой: все инструменты работают, но сохранение, экспорт (PDF, DXF, изображения, отчёты) и печать отключены.\n\nКупите лицензию — получите полную версию сразу после оплаты.",
                    AutoSize = false, Left = 20, Top = 52, Width = 430, Height = 96, ForeColor = Color.FromArgb(60, 64, 72) };
                var buy = new Button { Text = "Купить полную версию", Left = 20, Top = 160, Width = 210, Height = 34,
                    BackColor = Color.FromArgb(0, 122, 74), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
                buy.FlatAppearance.BorderSize = 0;
                // Closing the form here is what ends ShowDialog once the page has been opened.
                buy.Click += (s, e) => { OpenBuyPage(); f.Close(); };
                var back = new Button { Text = "Продолжить демо", Left = 300, Top = 160, Width = 150, Height = 34, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { head, body, buy, back });
                // Enter triggers the buy button and Escape the continue button, whose Cancel
                // result closes the dialog by itself.
                f.AcceptButton = buy; f.CancelButton = back;
                f.ShowDialog(owner);
            }
        }

        /// <summary>Диагональный водяной знак для всех экранных вьюх, печати и отчётов.</summary>
        public static void Watermark(Graphics g, Rectangle r)
        {
            // Text would not be legible here, so nothing is drawn and the Graphics state is left
            // untouched.
            if (r.Width < 50 || r.Height < 50) return;
            var st = g.Save();
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Moves the origin to the rectangle's center and tilts it 24 degrees counterclockwise
            // on screen, so both text lines center on that point.
            g.TranslateTransform(r.X + r.Width / 2f, r.Y + r.Height / 2f);
            g.RotateTransform(-24);
            // The text scales with the shorter side but never drops below 28 pixels. A 1400×700
            // view gives 700/7 = 100, while 140×100 gives about 14 and is raised to 28.
            float size = Math.Max(28f, Math.Min(r.Width, r.Height) / 7f);
            using (var f = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var br = new SolidBrush(Color.FromArgb(38, 200, 0, 0))) // очень бледный оттиск поверх схемы
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The caption sits above the center and the smaller line below it, each offset by
                // a fraction of size so the pair stays balanced at any scale.
                g.DrawString("ДЕМО-ВЕРСИЯ", f, br, 0, -size * 0.6f, sf);
                using (var f2 = new Font("Segoe UI", size * 0.32f, FontStyle.Bold, GraphicsUnit.Pixel))
                    g.DrawString("orion-soft.example — купить полную версию", f2, br, 0, size * 0.45f, sf);
            }
            g.Restore(st);
        }
    }
}
