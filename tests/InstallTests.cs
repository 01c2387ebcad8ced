/*
 * Exercises the download and install paths end to end: the official share package, the community
 * release with its digest, the fallback from the share to the community release and from GitHub to
 * a mirror, and the version list. Local zip, exe and 7z packages are installed and other files
 * refused, cancellation is checked, and a set of small parsing and hashing helpers is tested. Most
 * tests call Stub.Point first, and given a host name it makes the tests expect a 503 from that
 * host. Core.CancelRequested is static, so the test that sets it resets it in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PclInstaller;
using Xunit;

namespace PclInstaller.Tests
{
    // Download and install jobs against the stand-in server, joined as MainForm joins them.
    public class InstallTests
    {
        [Fact]
        public void OfficialPackageFromTheShareInstallsTheLauncher()
        {
            Stub.Point();
            string err, sc, officialErr;
            // With the share answering, the default pick is the official package and err stays
            // empty.
            PickItem pick = Core.GetDefaultPick(out err);
            Assert.True(pick.Official);
            Assert.Equal("", err);
            // The version key is read from the picked file's name, held in pick.Tag.
            Assert.Equal("2.12.0-20260506-c80f87b", Core.VersionKeyFromFileName(pick.Tag));
            List<PickItem> files = Core.GetOfficialFiles(out sc, out officialErr);
            string file = Core.TempFile(".zip");
            // The download URL needs both the share token sc from GetOfficialFiles and the file
            // id; the size check confirms the whole file arrived.
            Core.DownloadOfficial(Core.GetOfficialDownloadUrl(sc, pick.Fid), file, null);
            Assert.Equal(pick.Size, new FileInfo(file).Length);
            Assert.NotEqual("", Core.OfficialShareAuthor);
            string detail, actual;
            // With no expected digest the verdict is "unknown" rather than "ok" or "mismatch".
            Assert.Equal("unknown", Core.VerifyHash(file, null, out detail, out actual));
            string dir = Stub.NewDir();
            // InstallPackage unpacks the zip and returns the launcher exe path, which
            // FindLauncherExe must find again in that folder.
            string exe = Core.InstallPackage(file, dir, null);
            Assert.Equal(Path.Combine(dir, "Plain Craft Launcher 2.exe"), exe);
            Assert.Equal(exe, Core.FindLauncherExe(dir));
            string link = Core.DesktopShortcutPath("PCL 我的世界启动器");
            Core.CreateShortcut(link, exe, dir, "PCL 我的世界启动器");
            Assert.Contains("URL=file:///", File.ReadAllText(link));
        }

        [Fact]
        public void MainWindowInstallsAndAsksWhetherToOpenTheLauncher()
        {
            Stub.Point();
            string dir = Stub.NewDir();
            Core.SetConfig("InstallDir", dir);
            Core.SetConfig("SkippedUpdate", "v2.13");
            MainForm main = null;
            // The handler clicks the automatic install button on the main window and answers No to
            // every other form; on the one titled 安装完成 it also passes main to Ui.CloseLater.
            var seen = Ui.Run(delegate { main = new MainForm(); Application.Run(main); }, delegate(Form f)
            {
                if (f is MainForm) { Ui.Click(f, "① 自动下载并安装（推荐）"); return; }
                Ui.Click(f, "No");   // the .NET Framework question, then the one at the end
                if (f.Text == "安装完成") Ui.CloseLater(main);
            });
            // The expected run is the main window followed by exactly two message boxes, and the
            // launcher exe must then be in the chosen folder.
            Assert.Equal(new[] { "MainForm", "MessageBoxForm", "MessageBoxForm" }, seen.ToArray());
            Assert.True(File.Exists(Path.Combine(dir, "Plain Craft Launcher 2.exe")));
        }

        [Fact]
        public void FailingShareFallsBackToCommunityAndAPastedLinkIsRemembered()
        {
            Stub.Point("afdian.com");
            string err;
            PickItem pick = Core.GetDefaultPick(out err);
            // When the share host fails, the pick falls back to the community release and err
            // keeps the 503.
            Assert.False(pick.Official);
            Assert.Contains("503", err);
            Assert.Equal("2.12.3", pick.VersionTag);
            // The community pick carries its version tag and a digest with a sha256: prefix.
            Assert.StartsWith("sha256:", pick.AssetDigest);
            // the link the user pastes replaces the announcement post
            Assert.Equal("", Core.ExtractShareId("打不开的链接"));
            // A pasted link with extra text around it and a #/list fragment still yields the id,
            // and stored as OfficialShareId it makes the official pick work again.
            Core.SetConfig("OfficialShareId", Core.ExtractShareId("链接：https://pan.quark.cn/s/" + Stub.ShareId + "#/list"));
            Assert.True(Core.GetDefaultPick(out err).Official);
            Core.SetConfig("OfficialShareId", "nosuchshare1");
            // An unknown share id makes the official route fail with 404, and the pick falls back
            // once more.
            Assert.False(Core.GetDefaultPick(out err).Official);
            Assert.Contains("404", err);
        }

        [Fact]
        public void CommunityReleaseIsDownloadedCheckedAgainstItsDigestAndInstalled()
        {
            Stub.Point();
            string err;
            List<VersionInfo> vs = Core.GetVersions(out err);
            Assert.Equal("", err);
            // The release list is expected to be one beta followed by two stable releases.
            Assert.Equal(new[] { true, false, false }, vs.ConvertAll(v => v.Beta).ToArray());
            VersionInfo ver = Core.GetLatestVersion(out err);
            Assert.Equal("2.12.3", ver.Tag);
            Assert.Equal(".NET 10 桌面运行时", ver.Note);
            // Candidates are built from the tag, the machine's architecture and the asset URL;
            // only the first is downloaded.
            List<string> urls = Core.GetAssetCandidates(ver.Tag, Core.IsArm64(), ver.AssetUrl);
            string file = Core.TempFile(".exe");
            Core.Download(urls[0], file, null);
            string detail, actual;
            Assert.Equal("ok", Core.VerifyHash(file, ver.AssetDigest, out detail, out actual));
            // The temp file ends up named PCL2_CE_x64.exe, the name the install then keeps.
            file = Core.NormalizeDownloadedName(file, urls[0]);
            Assert.Equal("PCL2_CE_x64.exe", Path.GetFileName(file));
            // over an official install the community exe is the one installed
            string dir = Stub.NewDir();
            File.WriteAllText(Path.Combine(dir, "Plain Craft Launcher 2.exe"), "x");
            // A placeholder official exe already in the folder does not win: the path returned is
            // the community exe.
            Assert.Equal(Path.Combine(dir, "PCL2_CE_x64.exe"), Core.InstallPackage(file, dir, null));
        }

        [Fact]
        public void GitHubFailingGoesThroughTheMirrorWhichNeedsADigest()
        {
            Stub.Point();
            string err;
            VersionInfo ver = Core.GetLatestVersion(out err);
            // From here on GitHub fails: Download throws with the 503 and the curl route returns
            // false too.
            Stub.Point("github.com");
            string url = Core.GetAssetCandidates(ver.Tag, false, ver.AssetUrl)[0];
            string file = Core.TempFile(".exe");
            Exception ex = Assert.ThrowsAny<Exception>(() => Core.Download(url, file, null));
            Assert.Contains("503", ex.Message);
            Assert.False(Core.DownloadWithCurl(url, file));
            // Putting the first proxy in front of the URL fetches the file through the mirror, and
            // the digest still matches.
            Core.Download(Core.ProxyList()[0] + url, file, null);
            string detail, actual;
            Assert.Equal("ok", Core.VerifyHash(file, ver.AssetDigest, out detail, out actual));
            // With true as the first argument, a mirror is allowed only when there is a digest to
            // check against; with false it is allowed without one.
            Assert.True(Core.MirrorAllowed(true, ver.AssetDigest));
            Assert.False(Core.MirrorAllowed(true, null));
            Assert.True(Core.MirrorAllowed(false, null));
            Core.SetConfig("ProxyList", "https://a.example, https://b.example/");
            Assert.Equal(new[] { "https://a.example/", "https://b.example/" }, Core.ProxyList().ToArray());
        }

        [Fact]
        public void VersionListShowsOfficialZipsThenCommunityAndTheBuiltInListWhenGitHubFails()
        {
            Stub.Point();
            // BuildPickItems is private, so it is reached through reflection, and its out
            // parameter comes back in a[0].
            MethodInfo build = typeof(MainForm).GetMethod("BuildPickItems", BindingFlags.NonPublic | BindingFlags.Instance);
            using (MainForm f = new MainForm())
            {
                object[] a = { null };
                List<PickItem> list = (List<PickItem>)build.Invoke(f, a);
                Assert.Equal("", a[0]);
                // The two official zips come first, then the three community releases.
                Assert.Equal(new[] { true, true, false, false, false }, list.ConvertAll(p => p.Official).ToArray());
                ListView lv;
                using (Form dlg = f.CreateVersionDialog(list, "", out lv))
                    Assert.Equal("社区版 · 测试版", lv.Items[2].SubItems[2].Text);
                Stub.Point("api.github.com");
                // With the GitHub API failing, the error holds the 503 and the community entries
                // come from a built-in list, titled by version and with no digest.
                list = (List<PickItem>)build.Invoke(f, a);
                Assert.Contains("503", (string)a[0]);
                Assert.Equal("PCL 社区版 2.12.3", list[2].Tag);
                Assert.Null(list[2].Ver.AssetDigest);
            }
        }

        [Fact]
        public void LocalPackagesZipExeAnd7zInstallAndOtherFilesAreRefused()
        {
            string src = Stub.NewDir();
            string exe = Path.Combine(src, "PCL2_CE_x64.exe");
            // Core's own assembly file is copied under the launcher's name to serve as the exe.
            File.Copy(typeof(Core).Assembly.Location, exe);
            string dir = Stub.NewDir();
            Assert.Equal(Path.Combine(dir, "PCL2_CE_x64.exe"), Core.InstallPackage(exe, dir, null));
            string sz = Path.Combine(src, "pcl.7z");
            // An external archiver packs the exe; IsZipFile rejects the result, yet InstallPackage
            // still unpacks it.
            Process.Start(new ProcessStartInfo("7z", "a \"" + sz + "\" \"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            Assert.False(Core.IsZipFile(sz));
            dir = Stub.NewDir();
            Assert.Equal(Path.Combine(dir, "PCL2_CE_x64.exe"), Core.InstallPackage(sz, dir, null));
            string txt = Path.Combine(src, "readme.txt");
            // A text file holding just "PK" is not taken as a zip, and installing it throws.
            File.WriteAllText(txt, "PK");
            Assert.False(Core.IsZipFile(txt));
            Assert.ThrowsAny<Exception>(() => Core.InstallPackage(txt, Stub.NewDir(), null));
            // an archive without a launcher in it is an error too
            string zip = Path.Combine(src, "empty.zip");
            // A zip of an empty folder passes IsZipFile, but installing it throws with 没有找到, since
            // no launcher is inside.
            System.IO.Compression.ZipFile.CreateFromDirectory(Stub.NewDir(), zip);
            Assert.True(Core.IsZipFile(zip));
            Assert.Contains("没有找到", Assert.ThrowsAny<Exception>(() => Core.InstallPackage(zip, Stub.NewDir(), null)).Message);
        }

        [Fact]
        public void CancelStopsTheDownloadAndTheCurlFallback()
        {
            Stub.Point();
            string err;
            VersionInfo ver = Core.GetLatestVersion(out err);
            string file = Core.TempFile(".exe");
            int reports = 0;
            // With cancellation set before the start, Download throws 已取消下载 and the curl route
            // returns false.
            Core.CancelRequested = true;
            try
            {
                Assert.Equal("已取消下载", Assert.ThrowsAny<Exception>(() => Core.Download(ver.AssetUrl, file, delegate { reports++; })).Message);
                Assert.False(Core.DownloadWithCurl(ver.AssetUrl, file));
            }
            finally { Core.CancelRequested = false; }
            // No progress was reported while cancelled; once the flag is reset, the curl route
            // succeeds.
            Assert.Equal(0, reports);
            Assert.True(Core.DownloadWithCurl(ver.AssetUrl, file));
        }

        [Fact]
        public void ShareIdsHashVerdictsVersionKeysAndCandidates()
        {
            Assert.Equal("abc123XYZ", Core.ExtractShareId("https://pan.quark.cn/s/abc123XYZ"));
            Assert.Equal("abc123XYZ", Core.ExtractShareId("  abc123XYZ "));
            // The same path on a host other than the share host gives an empty id.
            Assert.Equal("", Core.ExtractShareId("https://example.com/s/abc123XYZ?x"));
            string f = Path.Combine(Stub.NewDir(), "a.bin");
            File.WriteAllText(f, "abc");
            string sha = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", detail, actual;
            // The expected digest may carry a sha256: prefix and upper-case hex, while the actual
            // digest comes back in lower case.
            Assert.Equal("ok", Core.VerifyHash(f, "sha256:" + sha.ToUpperInvariant(), out detail, out actual));
            Assert.Equal(sha, actual);
            // Changing every b to c in the expected hex gives "mismatch"; an empty expected value
            // gives "unknown".
            Assert.Equal("mismatch", Core.VerifyHash(f, sha.Replace('b', 'c'), out detail, out actual));
            Assert.Equal("unknown", Core.VerifyHash(f, "", out detail, out actual));
            Assert.Equal("2.12.0-20260506-c80f87b", Core.VersionKeyFromFileName("Plain Craft Launcher 2.12.0-20260506-c80f87b.zip"));
            // A file name with no version in it gives an empty key.
            Assert.Equal("", Core.VersionKeyFromFileName("PCL.zip"));
            // For ARM64 the candidates are the given asset URL followed by the release download
            // URL, built from the tag with the ARM64 asset name.
            Assert.Equal(new[] { "https://x/a.exe", "https://github.com/PCL-Community/PCL-CE/releases/download/2.1/PCL2_CE_ARM64.exe" },
                Core.GetAssetCandidates("2.1", true, "https://x/a.exe").ToArray());
            // Without an asset URL, only the built release URL is left.
            Assert.Single(Core.GetAssetCandidates("2.1", false, null));
        }
    }
}
