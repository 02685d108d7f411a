/*
 * Finds, confirms, downloads, verifies and installs a newer client release published by the
 * portal's client_update.php. BeginPeriodicCheck drives the flow: GetOfferAsync asks for an offer,
 * the user confirms it, and DownloadAndInstall buffers the package on a worker thread and hands it
 * to Install. Install checks size, SHA-256 and the RSA signature before extracting into the
 * application folder, with rollback on failure. Two static fields are shared across calls: busy
 * keeps checks from overlapping, and installedRelease stops the release installed in this process
 * from being offered again. Program.ParseConfig parses both the config text and the offer text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace SyleRen.AgentPortalLauncher
{
    internal static class ClientUpdateManager
    {
        /// <summary>
        /// Checked and set before the first await in BeginPeriodicCheck, so a second call made on
        /// the same thread while a check is running returns at once.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// Release id of the package extracted successfully in this process. CurrentVersion comes
        /// from the loaded assembly and does not change after an install, so this field is what
        /// keeps GetOfferAsync from offering the same release again.
        /// </summary>
        private static string installedRelease;
        internal static string CurrentVersion { get { return typeof(ClientUpdateManager).Assembly.GetName().Version.ToString(3); } }

        internal static bool IsRemoteClient(string installType)
        {
            // Null counts as empty, and surrounding spaces and case are ignored, so " Remote " is
            // remote and "local" is not.
            return string.Equals((installType ?? "").Trim(), "remote", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The method is async void, so no caller can await it or see its errors; the outer catch
        /// takes every exception, and finally resets busy even when the user declines or there is
        /// no offer.
        /// </summary>
        internal static async void BeginPeriodicCheck(Form owner, string installConfig)
        {
            if (busy) return;
            busy = true;
            try
            {
                Dictionary<string, string> config = Program.ReadInstallConfig(installConfig);
                ClientUpdateOffer offer = await GetOfferAsync(config);
                if (offer == null) return;
                // Declining the dialog ends the check before anything is downloaded.
                using (UpdateConsentForm consent = new UpdateConsentForm(CurrentVersion, offer.Version, offer.RestartRequired))
                    if (consent.ShowDialog(owner) != DialogResult.OK) return;
                UpdateProgressForm progress = new UpdateProgressForm();
                progress.Show(owner);
                string error = null;
                // The download and install run on a thread-pool thread so the UI thread stays
                // free; a failure's message is kept and shown only after the progress form is
                // closed.
                try { await Task.Run(() => DownloadAndInstall(config, offer, progress, AppDomain.CurrentDomain.BaseDirectory)); }
                catch (Exception e) { error = e.Message; }
                progress.Close();
                // A restart happens only when the install succeeded and the offer asked for one.
                if (error != null) MessageBox.Show(owner, "تم رفض التحديث ولم يثبت أي ملف:\r\n" + error, "تحديث SyleRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                else if (offer.RestartRequired) Application.Restart();
            }
            catch { }
            finally { busy = false; }
        }

        /// <summary>
        /// Sends version=&lt;current&gt; and builds an offer from the reply. An empty body yields
        /// no fields and so no offer. A non-empty body must carry all six keys; a missing key or an
        /// unparsable Size, RestartRequired or Version throws, and BeginPeriodicCheck swallows
        /// that.
        /// </summary>
        internal static async Task<ClientUpdateOffer> GetOfferAsync(Dictionary<string, string> config)
        {
            using (HttpClient http = new HttpClient())
            {
                Dictionary<string, string> fields = Program.ParseConfig(await http.GetStringAsync(UpdateUri(config, "version=" + CurrentVersion)).ConfigureAwait(false));
                if (fields.Count == 0) return null;
                ClientUpdateOffer offer = new ClientUpdateOffer { ReleaseId = fields["ReleaseId"], Version = fields["Version"], Size = long.Parse(fields["Size"]), Sha256 = fields["Sha256"], RestartRequired = bool.Parse(fields["RestartRequired"]), Signature = fields["Signature"] };
                // An offer counts only if it is strictly newer and is not the release already
                // installed. With CurrentVersion 1.0.0, Version 1.0.1 is returned, while 1.0.0 or
                // 0.9.9 gives null.
                return new Version(offer.Version) > new Version(CurrentVersion) && offer.ReleaseId != installedRelease ? offer : null;
            }
        }

        internal static void DownloadAndInstall(Dictionary<string, string> config, ClientUpdateOffer offer, UpdateProgressForm progress, string folder)
        {
            MemoryStream data = new MemoryStream();
            // The release id is escaped so it travels as a single query value.
            using (WebResponse response = WebRequest.Create(UpdateUri(config, "release=" + Uri.EscapeDataString(offer.ReleaseId))).GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                byte[] buffer = new byte[65536];
                for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    data.Write(buffer, 0, read);
                    // Progress is bytes so far over the announced size, scaled to 80 in long
                    // arithmetic: 32,768 of 65,536 bytes gives 40. Math.Max avoids division by
                    // zero when Size is 0. More bytes than announced push the value past 80, and
                    // Install then rejects the size.
                    progress.SetProgress((int)(80 * data.Length / Math.Max(1, offer.Size)), "جاري تنزيل التحديث...");
                }
            }
            string key;
            // TryGetValue leaves key null when update_key is absent.
            config.TryGetValue("update_key", out key);
            Install(data.ToArray(), offer, key, progress, folder);
        }

        /// <summary>
        /// Checks run cheapest first, and all of them, including the entry-path check, finish
        /// before any file is written, so a rejected package leaves the folder untouched.
        /// </summary>
        internal static void Install(byte[] package, ClientUpdateOffer offer, string updateKey, UpdateProgressForm progress, string folder)
        {
            progress.SetProgress(85, "جاري التحقق من التحديث...");
            if (package.LongLength != offer.Size) throw new InvalidDataException("حجم الحزمة لا يطابق الحجم المعلن.");
            using (SHA256 sha = SHA256.Create())
                if (!string.Equals(BitConverter.ToString(sha.ComputeHash(package)).Replace("-", ""), offer.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("بصمة SHA-256 للحزمة غير مطابقة.");
            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(updateKey);
                // The signed text is the five offer fields joined by "\n" with default formatting,
                // e.g. "r1\n1.0.1\n1234\n<hash>\nFalse"; the signer must produce exactly these
                // bytes. Because the hash is among them, the signature also binds the package
                // contents.
                byte[] signed = Encoding.UTF8.GetBytes(string.Join("\n", offer.ReleaseId, offer.Version, offer.Size, offer.Sha256, offer.RestartRequired));
                if (!rsa.VerifyData(signed, Convert.FromBase64String(offer.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new InvalidDataException("توقيع التحديث غير صالح.");
            }
            using (ZipArchive zip = new ZipArchive(new MemoryStream(package)))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                    if (entry.FullName.Split('/', '\\').AnyPartInvalid()) throw new InvalidDataException("مسار غير صالح في الحزمة: " + entry.FullName);
                progress.SetProgress(90, "جاري تثبيت التحديث...");
                List<string> written = new List<string>(), moved = new List<string>();
                try
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Entry names may contain subfolders, which are created as needed.
                        string target = Path.Combine(folder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // An existing file is renamed to .old, replacing any earlier .old, so it
                        // can be restored; the .old copies remain after a successful install.
                        if (File.Exists(target))
                        {
                            File.Delete(target + ".old");
                            File.Move(target, target + ".old");
                            moved.Add(target);
                        }
                        // The target is recorded before extracting, so a partly written file is
                        // also removed on failure.
                        written.Add(target);
                        entry.ExtractToFile(target);
                    }
                }
                catch
                {
                    // New files are deleted first because moving a .old back onto an existing
                    // target would throw; then each .old is restored and the original error is
                    // rethrown.
                    foreach (string target in written) if (File.Exists(target)) File.Delete(target);
                    foreach (string target in moved) File.Move(target + ".old", target);
                    throw;
                }
            }
            // This is reached only after every entry was extracted.
            installedRelease = offer.ReleaseId;
            progress.SetProgress(100, "تم تثبيت التحديث.");
        }

        private static Uri UpdateUri(Dictionary<string, string> config, string query)
        {
            return new Uri(new Uri(config["url"]), "client_update.php?" + query);
        }
    }

    /// <summary>
    /// Each field is filled from the update-response key of the same name. Size and Sha256 are
    /// checked against the package, and the signature covers every field except itself.
    /// </summary>
    internal sealed class ClientUpdateOffer
    {
        public string ReleaseId;
        public string Version;
        public long Size;
        public string Sha256;
        public bool RestartRequired;
        public string Signature;
    }
}
