/*
 * Starts the launcher. It reads key=value settings from the file named by the first argument, or
 * from install.cfg beside the executable, and opens PortalForm on the url, or shows an error and
 * exits when no url is set. ParseConfig also parses the update server's replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
namespace SyleRen.AgentPortalLauncher
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string installConfig = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.cfg");
            Dictionary<string, string> config = ReadInstallConfig(installConfig);
            string url, installType;
            config.TryGetValue("url", out url); config.TryGetValue("install_type", out installType);
            Application.EnableVisualStyles();
            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show("ملف الإعداد غير موجود أو لا يحتوي على رابط البوابة (url):\r\n" + installConfig, "SyleRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(new PortalForm(url, installConfig, installType));
        }
        internal static Dictionary<string, string> ReadInstallConfig(string path)
        {
            // A missing file gives an empty dictionary, which Main reports as a missing url.
            return ParseConfig(File.Exists(path) ? File.ReadAllText(path) : "");
        }
        /// <summary>
        /// Splits on '\n' and trims both sides, so CRLF files work too. The first '=' divides key
        /// from value ("a = b=c" gives a → "b=c"). Lines without '=' or starting with it are
        /// skipped, keys ignore case, and a repeated key keeps its last value.
        /// </summary>
        internal static Dictionary<string, string> ParseConfig(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in text.Split('\n'))
            {
                int at = line.IndexOf('=');
                if (at > 0) values[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
            }
            return values;
        }
    }
}
