/*
 * Hosts a web page in an embedded WebView2 browser inside a right-to-left window that stays
 * invisible and out of the taskbar until the first navigation completes or browser start-up fails.
 * After each completed navigation, the page's file name (and, for agent_portal.php, a script
 * result) decides the window mode. Login-type pages get a small centered window at 75% zoom; other
 * pages get a maximized window at full zoom. For installs that ClientUpdateManager reports as
 * remote clients, a timer started on Shown runs an update check about three seconds later and then
 * every five minutes until the form closes. WndProc adds an edge resize band while the window is
 * in normal state.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace SyleRen.AgentPortalLauncher
{
    internal sealed class PortalForm : Form
    {
        private const int TitleBarHeight = 34;
        /// <summary>
        /// Width in client pixels of the band along each client edge that WndProc reports as a
        /// resize zone, so a point within 8 pixels of an edge resizes the window instead of
        /// reaching the page.
        /// </summary>
        private const int ResizeBorder = 8;
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int WM_NCHITTEST = 0x84;
        private const int HTCAPTION = 0x2;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        private readonly string url;
        private readonly string installConfig;
        private readonly string installType;
        private readonly Timer updateTimer;
        /// <summary>
        /// True until the first timer tick, which uses it to switch the short start-up interval
        /// back to the five-minute period.
        /// </summary>
        private bool firstUpdateCheck = true;
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 webView;
        private readonly Label statusLabel;
        /// <summary>
        /// Client size restored by ApplyWindowModeAsync whenever a login-type page is shown.
        /// </summary>
        private readonly Size loginClientSize = new Size(720, 484);
        private readonly Panel titleBar;
        private readonly Label titleLabel;
        private readonly Button helpButton;
        private readonly Button minimizeButton;
        private readonly Button maximizeButton;
        private readonly Button closeButton;
        /// <summary>
        /// Makes RevealWindow one-shot, since it is reached after every completed navigation.
        /// </summary>
        private bool windowRevealed;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        public PortalForm(string url, string installConfig, string installType)
        {
            this.url = url;
            // Null install values become empty strings before they are passed to
            // ClientUpdateManager.
            this.installConfig = installConfig ?? "";
            this.installType = installType ?? "";
            Text = "إدارة الشبكة والعملاء - v" + ClientUpdateManager.CurrentVersion;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = loginClientSize;
            MinimumSize = new Size(700, 464);
            BackColor = Color.FromArgb(4, 16, 31);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = true;
            ControlBox = true;
            // The window starts fully transparent and off the taskbar so it is not seen at a
            // default size before the first page picks its mode; RevealWindow undoes both
            // settings.
            Opacity = 0;
            ShowInTaskbar = false;
            // If the executable's icon cannot be extracted, the error is ignored and the form
            // keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            titleBar = new Panel {
                Dock = DockStyle.Top,
                Height = TitleBarHeight,
                BackColor = Color.FromArgb(226, 238, 255),
                Padding = new Padding(0),
                Cursor = Cursors.SizeAll
            };
            // The custom title bar is built and wired for dragging, double-click maximize and its
            // buttons, but it starts hidden with zero height.
            titleBar.Visible = false;
            titleBar.Height = 0;
            titleBar.MouseDown += TitleBarMouseDown;
            titleBar.DoubleClick += delegate { ToggleMaximize(); };

            FlowLayoutPanel buttons = new FlowLayoutPanel {
                Dock = DockStyle.Left,
                Width = 188,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                BackColor = Color.Transparent,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            closeButton = CreateCaptionButton("×", "إغلاق");
            closeButton.Click += delegate { Close(); };
            maximizeButton = CreateCaptionButton("□", "تكبير");
            maximizeButton.Click += delegate { ToggleMaximize(); };
            minimizeButton = CreateCaptionButton("−", "تصغير");
            minimizeButton.Click += delegate { WindowState = FormWindowState.Minimized; };
            helpButton = CreateCaptionButton("?", "مالك البرنامج");
            helpButton.Font = new Font("Tahoma", 11f, FontStyle.Bold);
            helpButton.Click += delegate { ShowOwnerInfo(); };
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(maximizeButton);
            buttons.Controls.Add(minimizeButton);
            buttons.Controls.Add(helpButton);

            // The label copies the form's Text only once, here, so later changes to the form title
            // do not reach it.
            titleLabel = new Label {
                Dock = DockStyle.Fill,
                Text = Text,
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(38, 49, 65),
                BackColor = Color.Transparent,
                Font = new Font("Tahoma", 9f, FontStyle.Regular),
                Padding = new Padding(8, 0, 10, 0)
            };
            // The label fills the title bar and would otherwise take the mouse press, so it gets
            // the same drag and double-click handlers as the panel.
            titleLabel.MouseDown += TitleBarMouseDown;
            titleLabel.DoubleClick += delegate { ToggleMaximize(); };

            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(buttons);

            statusLabel = new Label {
                Dock = DockStyle.Top,
                Height = 42,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(11, 31, 52),
                Font = new Font("Tahoma", 10f, FontStyle.Bold),
                Text = "جاري فتح برنامج SyleRen...",
                Visible = false
            };
            webView = new Microsoft.Web.WebView2.WinForms.WebView2 {
                Dock = DockStyle.Fill,
                CreationProperties = new Microsoft.Web.WebView2.WinForms.CoreWebView2CreationProperties {
                    UserDataFolder = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "SyleRenWebView")
                }
            };
            // WinForms docks the last-added control first, so the title bar takes the top edge,
            // the status label sits under it, and the web view, added first, fills whatever space
            // remains.
            Controls.Add(webView);
            Controls.Add(statusLabel);
            Controls.Add(titleBar);
            Load += OnLoad;
            SizeChanged += delegate { UpdateMaximizeButton(); };
            // The first tick comes 3 seconds after Shown, and then every 5 minutes. With 3000 ms
            // set by Shown, the first tick resets the interval to 300000 ms. This is a Windows
            // Forms timer, so the ticks and the update call run on the UI thread.
            updateTimer = new Timer();
            updateTimer.Interval = 5 * 60 * 1000;
            updateTimer.Tick += delegate {
                if (firstUpdateCheck)
                {
                    firstUpdateCheck = false;
                    updateTimer.Interval = 5 * 60 * 1000;
                }
                if (ClientUpdateManager.IsRemoteClient(this.installType))
                {
                    ClientUpdateManager.BeginPeriodicCheck(this, this.installConfig);
                }
            };
            // The timer is started only for remote-client installs, so for any other install type
            // neither the start-up check nor the periodic check ever runs.
            Shown += delegate {
                if (ClientUpdateManager.IsRemoteClient(this.installType))
                {
                    updateTimer.Interval = 3 * 1000;
                    updateTimer.Start();
                }
            };
            // Stopping the timer here keeps ticks from calling ClientUpdateManager with a form
            // that has already closed.
            FormClosed += delegate { updateTimer.Stop(); };
        }

        /// <summary>
        /// Builds one flat, borderless caption button that is exactly as tall as the title bar.
        /// Each call creates its own ToolTip to hold the hover text.
        /// </summary>
        private Button CreateCaptionButton(string text, string tooltip)
        {
            Button button = new Button {
                Width = 47,
                Height = TitleBarHeight,
                Margin = Padding.Empty,
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.FromArgb(20, 31, 46),
                Cursor = Cursors.Hand,
                TabStop = false,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular)
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(206, 222, 245);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(188, 207, 235);
            new ToolTip { IsBalloon = false }.SetToolTip(button, tooltip);
            return button;
        }

        private void TitleBarMouseDown(object sender, MouseEventArgs e)
        {
            // Ignoring other buttons keeps right or middle presses from starting a window move.
            if (e.Button != MouseButtons.Left) return;
            // Releasing mouse capture and then posting a non-client left press on the caption
            // hands the drag to Windows' own move loop, so the form follows the mouse with no
            // manual tracking.
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        }

        private void ToggleMaximize()
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            UpdateMaximizeButton();
        }

        /// <summary>
        /// The null check lets this run from SizeChanged even if the caption button has not been
        /// created yet. The symbol and accessible name switch between the maximize and restore
        /// forms to match WindowState.
        /// </summary>
        private void UpdateMaximizeButton()
        {
            if (maximizeButton == null) return;
            maximizeButton.Text = WindowState == FormWindowState.Maximized ? "❐" : "□";
            maximizeButton.AccessibleName = WindowState == FormWindowState.Maximized ? "استعادة" : "تكبير";
        }

        private void ShowOwnerInfo()
        {
            MessageBox.Show(this,
                "مالك البرنامج" + Environment.NewLine + Environment.NewLine +
                "رقم التواصل: +000000000000" + Environment.NewLine +
                "Email: owner@mail.example",
                "مالك البرنامج",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Because this handler is async void, any exception must be caught inside it. A failure to
        /// create the browser or to start navigation reveals the window, shows the error in the
        /// status strip and repeats it in a message box.
        /// </summary>
        private async void OnLoad(object sender, EventArgs e)
        {
            try
            {
                await webView.EnsureCoreWebView2Async();
                // Context menus and developer tools are turned off before the first navigation, so
                // the first page never shows them.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                webView.CoreWebView2.Navigate(url);
            }
            catch (Exception error)
            {
                RevealWindow();
                statusLabel.Visible = true;
                statusLabel.Text = "تعذر فتح برنامج SyleRen. WebView2: " + error.Message;
                MessageBox.Show(statusLabel.Text, "SyleRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void RevealWindow()
        {
            if (windowRevealed) return;
            windowRevealed = true;
            ShowInTaskbar = true;
            Opacity = 1;
            Activate();
        }

        /// <summary>
        /// Handles every navigation, not just the first. The event arguments are not checked, so
        /// even a failed navigation still applies a window mode and reveals the window. The mode is
        /// applied before the reveal so the first visible frame already has its final size.
        /// </summary>
        private async void OnNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            statusLabel.Visible = false;
            await ApplyWindowModeAsync(webView.Source);
            RevealWindow();
        }

        private async System.Threading.Tasks.Task ApplyWindowModeAsync(Uri currentUri)
        {
            if (currentUri == null) return;
            string path = System.IO.Path.GetFileName(currentUri.AbsolutePath).ToLowerInvariant();
            bool loginMode = path == "" || path == "index.php" || path == "login.php" ||
                path == "setup_first_admin.php" || path == "install_link.php";
            if (path == "agent_portal.php")
            {
                // The same agent_portal.php address can serve either a public entry screen or the
                // full portal, so the rendered page is checked to decide.
                loginMode = await IsAgentPortalPublicEntryAsync();
            }
            if (loginMode)
            {
                webView.ZoomFactor = 0.75;
                // A login page forces normal state at the fixed size and is centered again on
                // every such navigation, even if the user resized or moved the window.
                if (WindowState != FormWindowState.Normal)
                {
                    WindowState = FormWindowState.Normal;
                }
                if (ClientSize != loginClientSize)
                {
                    ClientSize = loginClientSize;
                }
                CenterToScreen();
                return;
            }
            // The zoom is reset to 1.0 only when the window actually switches to maximized. If the
            // window is already maximized, the current zoom is left unchanged.
            if (WindowState != FormWindowState.Maximized)
            {
                webView.ZoomFactor = 1.0;
                WindowState = FormWindowState.Maximized;
            }
        }

        private async System.Threading.Tasks.Task<bool> IsAgentPortalPublicEntryAsync()
        {
            if (webView.CoreWebView2 == null) return false;
            // ExecuteScriptAsync returns the JSON form of the result, and Boolean() makes that the
            // text true or false.
            const string script = "Boolean(document.body && (document.body.classList.contains('ua-agent-public-entry') || document.querySelector('.ap-public-entry')))";
            try
            {
                string result = await webView.CoreWebView2.ExecuteScriptAsync(script);
                return string.Equals(result, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A script failure is treated as not a public entry, so the page gets the
                // maximized mode.
                return false;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Edge resizing is offered only in normal state. When maximized, the message goes
            // straight to the base handler, so the edges do not resize.
            if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal)
            {
                // The base handler sets a default hit-test result first, and this result is kept
                // for any point outside the 8-pixel band.
                base.WndProc(ref m);
                Point p = PointToClient(Cursor.Position);
                // Each edge is tested in client coordinates. For example, with a 720x484 client
                // area, the point (3, 480) has left true (3 <= 8) and bottom true (480 >= 476), so
                // the result is HTBOTTOMLEFT.
                bool left = p.X <= ResizeBorder;
                bool right = p.X >= ClientSize.Width - ResizeBorder;
                bool top = p.Y <= ResizeBorder;
                bool bottom = p.Y >= ClientSize.Height - ResizeBorder;
                // Corners are tested before single edges so a point near two edges gets the
                // diagonal resize.
                if (left && top) m.Result = (IntPtr)HTTOPLEFT;
                else if (right && top) m.Result = (IntPtr)HTTOPRIGHT;
                else if (left && bottom) m.Result = (IntPtr)HTBOTTOMLEFT;
                else if (right && bottom) m.Result = (IntPtr)HTBOTTOMRIGHT;
                else if (left) m.Result = (IntPtr)HTLEFT;
                else if (right) m.Result = (IntPtr)HTRIGHT;
                else if (top) m.Result = (IntPtr)HTTOP;
                else if (bottom) m.Result = (IntPtr)HTBOTTOM;
                return;
            }
            base.WndProc(ref m);
        }
    }
}
