/*
 * Renders OnlineWindow at six window sizes with five status messages each and saves a PNG of every
 * combination. After each render it checks that the window has two controls, that accept and
 * cancel buttons exist, lie fully inside the client area and have accessible names, and that the
 * accept button can take focus. The first failed check throws out of Run, and Program turns that
 * into audit-error.txt; a full pass writes 30 PASS lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
namespace Oto.OnlineSetup
{
    internal static class OnlineUiAudit
    {
        internal static int Run(string output)
        {
            Directory.CreateDirectory(output);
            var results = new List<string>();
            foreach (int width in new[] { 680, 480, 360 })
            foreach (int height in new[] { 520, 360 })
            using (var window = new OnlineWindow(true))
            {
                window.Size = new System.Drawing.Size(width, height);
                window.Show();
                // Pumps pending messages so the resize and show take effect before drawing.
                Application.DoEvents();
                foreach (string text in new[] { "Internet diperlukan untuk mengunduh installer lengkap.", "Mengunduh 1.234.567 / 299.000.000 byte", "Memverifikasi installer…", "Unduhan dibatalkan. Versi aktif tetap tersedia.", "Koneksi belum tersedia. Coba kembali saat internet siap." })
                {
                    window.State(text, 42);
                    window.PerformLayout();
                    Application.DoEvents();
                    // results.Count grows by one per message across all sizes, so each file name
                    // is unique, for example 480x360-12.png.
                    var screenshot = Path.Combine(output, width + "x" + height + "-" + results.Count + ".png"); using (var bitmap = new System.Drawing.Bitmap(window.Width, window.Height)) { window.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, window.Width, window.Height)); bitmap.Save(screenshot); }
                    if (window.Controls.Count != 2 || window.AcceptButton == null || window.CancelButton == null)
                        throw new Exception("Missing keyboard actions");
                    var accept = (Button)window.AcceptButton;
                    var cancel = (Button)window.CancelButton;
                    foreach (var action in new[] { accept, cancel })
                    {
                        // Converts the button bounds to window client coordinates so a button
                        // clipped by a small size fails the containment check.
                        var rectangle = window.RectangleToClient(action.RectangleToScreen(action.ClientRectangle));
                        if (!window.ClientRectangle.Contains(rectangle) || string.IsNullOrEmpty(action.AccessibleName)) throw new Exception("Action outside viewport " + width + "x" + height);
                    }
                    // Activate and Select come first because Focus only succeeds on a visible,
                    // active window.
                    window.Activate();
                    accept.Select();
                    Application.DoEvents();
                    accept.Focus();
                    if (!accept.Focused) throw new Exception("Primary action focus unavailable " + width + "x" + height);
                    results.Add("PASS native render " + width + " " + text);
                }
                window.Close();
            }

            File.WriteAllLines(Path.Combine(output, "results.txt"), results);
            return 0;
        }
    }
}
