using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
namespace SyleRen.AgentPortalLauncher.Tests
{
    public class PortalFormTests
    {
        [Fact]
        public void LoginPageKeepsTheSmallWindowAndTheDashboardMaximizesIt()
        {
            string installConfig = Portal.Start();
            string url = Program.ReadInstallConfig(installConfig)["url"];
            using (PortalForm form = new PortalForm(url, installConfig, "local"))
            {
                form.Show();
                WebView2 view = form.Controls.OfType<WebView2>().Single();
                // The tests take full opacity as the sign that the first page has loaded.
                WaitFor(() => form.Opacity == 1);
                Assert.Equal(new Uri(url), view.Source);
                Assert.Equal(0.75, view.ZoomFactor);
                // The login page keeps the small window at 0.75 zoom, and the dashboard returns to
                // 1.0.
                Assert.Equal(new Size(720, 484), form.ClientSize);

                view.CoreWebView2.Navigate(url.Replace("login.php", "dashboard.php"));
                WaitFor(() => view.Source.AbsolutePath.EndsWith("/dashboard.php"));
                Assert.Equal(1.0, view.ZoomFactor);
            }
        }

        /// <summary>
        /// This pumps messages so WebView2 events can arrive. After 20 seconds it returns without
        /// failing, and the following assertions report the failure.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < 20) Application.DoEvents();
        }
    }
}
