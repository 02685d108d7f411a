/*
 * A fixed right-to-left dialog asks the user to accept an update. It shows the current and target
 * version strings. The accept button returns OK and the later button returns Cancel, and Enter and
 * Escape are mapped to those same two buttons.
 */
using System.Windows.Forms;
using System.Drawing;
namespace SyleRen.AgentPortalLauncher
{
    internal sealed class UpdateConsentForm : Form
    {
        internal UpdateConsentForm(string current, string target, bool restart)
        {
            Text = "تحديث SyleRen"; StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(520, 235); RightToLeft = RightToLeft.Yes; RightToLeftLayout = true;
            BackColor = Color.FromArgb(8, 24, 42); ForeColor = Color.White; Font = new Font("Tahoma", 10);
            Label title = new Label { Dock = DockStyle.Top, Height = 58, Text = "يتوفر إصدار أحدث للبرنامج", TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Tahoma", 14, FontStyle.Bold), ForeColor = Color.FromArgb(255, 193, 7) };
            // The restart flag only appends one extra line to the message; when it is false, an
            // empty string is added instead.
            Label text = new Label { Dock = DockStyle.Fill, Padding = new Padding(24, 4, 24, 4), TextAlign = ContentAlignment.MiddleCenter, Text = "الإصدار الحالي: " + current + "\r\nالإصدار الجديد: " + target + "\r\n\r\nسيتم تنزيل الملفات المتغيرة فقط والتحقق منها قبل تثبيتها." + (restart ? "\r\nسيعاد تشغيل البرنامج لإكمال التحديث." : "") };
            // The strip turns off right-to-left so its left-to-right flow and large left padding
            // keep both buttons in fixed spots toward the right side.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.LeftToRight, RightToLeft = RightToLeft.No, Padding = new Padding(126, 10, 14, 8) };
            Button update = new Button { Text = "موافقة وتحديث", DialogResult = DialogResult.OK, Width = 155, Height = 38, BackColor = Color.FromArgb(23, 195, 114), FlatStyle = FlatStyle.Flat };
            Button later = new Button { Text = "لاحقاً", DialogResult = DialogResult.Cancel, Width = 105, Height = 38, BackColor = Color.FromArgb(31, 49, 69), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            // Docked controls are laid out last-added first, so the buttons take the bottom and
            // the title the top before the text fills what is left.
            buttons.Controls.Add(later); buttons.Controls.Add(update); Controls.Add(text); Controls.Add(title); Controls.Add(buttons);
            AcceptButton = update; CancelButton = later;
        }
    }
}
