using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
namespace SyleRen.AgentPortalLauncher.Tests
{
    public class ClientUpdateManagerTests
    {
        /// <summary>
        /// The app folder sits alone inside a GUID-named parent, which lets the path test check
        /// that nothing was written beside it.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "syleren-" + Guid.NewGuid().ToString("N"), "app")).FullName;

        [Fact]
        public void OfferedReleaseIsDownloadedVerifiedAndInstalled()
        {
            string release = Directory.CreateDirectory(Path.Combine(folder, "..", "release")).FullName;
            File.WriteAllText(Path.Combine(release, "changed.txt"), "1.0.1");
            File.WriteAllText(Path.Combine(folder, "changed.txt"), "1.0.0");
            Dictionary<string, string> config = Program.ReadInstallConfig(Portal.Start(release, "1.0.1", "restart"));

            ClientUpdateOffer offer = ClientUpdateManager.GetOfferAsync(config).Result;
            Assert.Equal("1.0.1", offer.Version);
            Assert.True(offer.RestartRequired);
            ClientUpdateManager.DownloadAndInstall(config, offer, Progress(), folder);

            Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(folder, "changed.txt")));
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(folder, "changed.txt.old")));
            // The same release is refused now because installedRelease matches it, while
            // CurrentVersion is still the old assembly version.
            Assert.Null(ClientUpdateManager.GetOfferAsync(config).Result);
        }

        [Fact]
        public void UpToDateClientGetsNoOffer()
        {
            string release = Directory.CreateDirectory(Path.Combine(folder, "..", "release")).FullName;
            Dictionary<string, string> config = Program.ReadInstallConfig(Portal.Start(release, ClientUpdateManager.CurrentVersion, "norestart"));
            Assert.Null(ClientUpdateManager.GetOfferAsync(config).Result);
        }

        [Theory]
        [InlineData("size")]
        [InlineData("hash")]
        [InlineData("signature")]
        [InlineData("path")]
        public void PackageThatFailsACheckInstallsNothing(string fault)
        {
            using (RSA key = RSA.Create())
            {
                // In the path case an entry that climbs out of the target folder sits next to a
                // valid one.
                byte[] package = fault == "path" ? Zip("sub/ok.txt", "../escaped.txt") : Zip("sub/ok.txt");
                Assert.Throws<InvalidDataException>(() => ClientUpdateManager.Install(package, Offer(package, key, fault), key.ToXmlString(false), Progress(), folder));
            }
            // Only the app folder remains in its parent, so the escaping entry wrote nothing
            // outside.
            Assert.Equal(new[] { folder }, Directory.GetFileSystemEntries(Path.Combine(folder, "..")).Select(Path.GetFullPath));
            // The folder is empty, so even the valid entry was not written, since every check runs
            // before extraction.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void FailedExtractionPutsBackTheFilesItReplaced()
        {
            File.WriteAllText(Path.Combine(folder, "changed.txt"), "1.0.0");
            // A directory named busy.txt makes extracting that entry throw after changed.txt has
            // already been replaced, which forces the rollback.
            Directory.CreateDirectory(Path.Combine(folder, "busy.txt"));
            byte[] package = Zip("changed.txt", "busy.txt");
            using (RSA key = RSA.Create())
                Assert.ThrowsAny<Exception>(() => ClientUpdateManager.Install(package, Offer(package, key, null), key.ToXmlString(false), Progress(), folder));
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(folder, "changed.txt")));
            // The .old copy was moved back rather than left behind.
            Assert.False(File.Exists(Path.Combine(folder, "changed.txt.old")));
        }

        [Theory]
        [InlineData(" Remote ", true)]
        [InlineData("local", false)]
        [InlineData(null, false)]
        public void OnlyRemoteInstallsAreRemoteClients(string installType, bool remote)
        {
            Assert.Equal(remote, ClientUpdateManager.IsRemoteClient(installType));
        }

        private static UpdateProgressForm Progress()
        {
            UpdateProgressForm progress = new UpdateProgressForm();
            // Reading Handle creates the window handle before the form is used.
            Assert.NotEqual(IntPtr.Zero, progress.Handle);
            return progress;
        }

        /// <summary>
        /// Size and hash faults are applied before signing, so the offer stays correctly signed and
        /// only the size or hash check can reject it. The signature fault changes RestartRequired
        /// after signing, so only signature verification fails.
        /// </summary>
        private static ClientUpdateOffer Offer(byte[] package, RSA key, string fault)
        {
            ClientUpdateOffer offer;
            using (SHA256 sha = SHA256.Create())
                offer = new ClientUpdateOffer { ReleaseId = "r1", Version = "1.0.1", Size = package.Length, Sha256 = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "") };
            if (fault == "size") offer.Size++;
            if (fault == "hash") offer.Sha256 = new string('0', 64);
            byte[] signed = Encoding.UTF8.GetBytes(string.Join("\n", offer.ReleaseId, offer.Version, offer.Size, offer.Sha256, offer.RestartRequired));
            offer.Signature = Convert.ToBase64String(key.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            if (fault == "signature") offer.RestartRequired = true;
            return offer;
        }

        /// <summary>
        /// leaveOpen keeps the stream usable after the archive is disposed, which is when the zip
        /// is completed; every entry holds the text "changed".
        /// </summary>
        private static byte[] Zip(params string[] paths)
        {
            MemoryStream data = new MemoryStream();
            using (ZipArchive zip = new ZipArchive(data, ZipArchiveMode.Create, true))
                foreach (string path in paths)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(path).Open()))
                        writer.Write("changed");
            return data.ToArray();
        }
    }
}
