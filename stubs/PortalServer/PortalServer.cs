// Stand-in for the SyleRen portal, a PHP web site that is not in this repository: plain pages on 127.0.0.1 and
// client_update.php publishing one release. Usage: mono PortalServer.exe PORT INSTALL_CFG [FOLDER VERSION restart|norestart]
// It writes INSTALL_CFG for a client of it (url, install_type=remote, update_key) once it is listening.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

public static class PortalServer
{
    public static void Main(string[] args)
    {
        string root = "http://127.0.0.1:" + args[0] + "/", offer = "", releaseId = null;
        byte[] package = null;
        RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
        if (args.Length > 4)
        {
            string zip = Path.Combine(Path.GetTempPath(), "syleren-release-" + args[0] + ".zip");
            File.Delete(zip);
            ZipFile.CreateFromDirectory(args[2], zip);
            package = File.ReadAllBytes(zip);
            string sha = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "");
            releaseId = args[3] + "-" + sha.Substring(0, 12);
            bool restart = args[4] == "restart";
            byte[] signed = Encoding.UTF8.GetBytes(string.Join("\n", releaseId, args[3], package.Length, sha, restart));
            offer = "ReleaseId=" + releaseId + "\nVersion=" + args[3] + "\nSize=" + package.Length + "\nSha256=" + sha +
                "\nRestartRequired=" + restart + "\nSignature=" + Convert.ToBase64String(key.SignData(signed, "SHA256")) + "\n";
        }
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(root);
        listener.Start();
        File.Delete(args[1]);
        File.WriteAllText(args[1] + ".tmp", "url=" + root + "login.php\ninstall_type=remote\nupdate_key=" + key.ToXmlString(false) + "\n");
        File.Move(args[1] + ".tmp", args[1]);
        Console.WriteLine("SyleRen portal stand-in on " + root);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            string page = context.Request.Url.AbsolutePath.TrimStart('/'), version = context.Request.QueryString["version"];
            byte[] body;
            if (page == "" || page == "index.php" || page == "login.php" || page == "setup_first_admin.php" || page == "install_link.php")
                body = Html("<body><h1>SyleRen</h1><p>تسجيل الدخول</p><form method=\"post\">اسم المستخدم <input name=\"user\"> كلمة المرور <input name=\"password\" type=\"password\"></form></body>");
            else if (page == "agent_portal.php")
                body = Html("<body class=\"ua-agent-public-entry\"><h1>SyleRen</h1><p>بوابة الوكيل</p></body>");
            else if (page == "dashboard.php")
                body = Html("<body><h1>SyleRen</h1><p>لوحة التحكم: الشبكة والعملاء</p></body>");
            else if (page == "client_update.php" && package != null && context.Request.QueryString["release"] == releaseId)
                body = package;
            else if (page == "client_update.php")
                body = Encoding.UTF8.GetBytes(version != null && Version.TryParse(version, out Version current) && package != null && current < new Version(args[3]) ? offer : "");
            else
            {
                context.Response.StatusCode = 404;
                body = Html("<body><h1>404</h1></body>");
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private static byte[] Html(string body)
    {
        return Encoding.UTF8.GetBytes("<!DOCTYPE html><html dir=\"rtl\"><head><meta charset=\"utf-8\"><title>SyleRen</title></head>" + body + "</html>");
    }
}
