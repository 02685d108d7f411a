/*
 * A fixed dialog with no control box shows a status line and a 0–100 bar. SetProgress can be
 * called from any thread, because it queues the change onto the form's UI thread instead of
 * touching controls directly.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
namespace SyleRen.AgentPortalLauncher
{
    internal sealed class UpdateProgressForm : Form
    {
        private readonly ProgressBar bar;
        private readonly Label label;
        internal UpdateProgressForm()
        {
            Text = "تحديث SyleRen"; StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false; ClientSize = new Size(500, 145); RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            BackColor = Color.FromArgb(8, 24, 42); ForeColor = Color.White;
            label = new Label { Dock = DockStyle.Top, Height = 75, Text = "جاري تجهيز التحديث...", TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Tahoma", 11, FontStyle.Bold) };
            bar = new ProgressBar { Left = 28, Top = 92, Width = 444, Height = 22, Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
            Controls.Add(bar); Controls.Add(label);
        }
        internal void SetProgress(int value, string text)
        {
            // Calls that arrive after the form is disposed are dropped, since BeginInvoke cannot
            // run on a disposed control.
            if (IsDisposed) return;
            // The value is clamped to the bar's range, so 150 shows as 100 and -5 as 0 rather than
            // throwing from the ProgressBar setter.
            BeginInvoke((Action)(() => { bar.Value = Math.Max(0, Math.Min(100, value)); label.Text = text; }));
        }
    }
}
