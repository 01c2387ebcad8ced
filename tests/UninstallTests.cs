/*
 * Tests the three parts of uninstalling: the launcher files and shortcut with the game data kept
 * or the whole folder removed, the program's own data, and the guard against deleting protected
 * folders. It also tests the --cleanup start, which deletes paths only after a given process ends,
 * the network self-check with its failing host, and the diagnostics report. Installed builds a
 * fresh folder holding both launcher exes and a world save, so each test starts from its own copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using PclInstaller;
using Xunit;

namespace PclInstaller.Tests
{
    // Uninstall in its three parts, the network self-check and the diagnostics report.
    public class UninstallTests
    {
        /// <summary>
        /// Places both the official and the community exe, plus a save under .minecraft that must
        /// survive a launcher-only uninstall.
        /// </summary>
        static string Installed()
        {
            string dir = Stub.NewDir();
            File.WriteAllText(Path.Combine(dir, "Plain Craft Launcher 2.exe"), "x");
            File.WriteAllText(Path.Combine(dir, "PCL2_CE_x64.exe"), "x");
            Directory.CreateDirectory(Path.Combine(dir, ".minecraft", "saves", "world"));
            return dir;
        }

        [Fact]
        public void LauncherFilesGoAndTheGamesStayOrTheWholeFolderGoes()
        {
            string dir = Installed();
            string link = Core.DesktopShortcutPath("PCL 我的世界启动器");
            Core.CreateShortcut(link, Path.Combine(dir, "PCL2_CE_x64.exe"), dir, "");
            // Three items are listed for this folder, and uninstalling reports the same three as
            // deleted.
            Assert.Equal(3, Core.ListLauncherFiles(dir).Count);
            Assert.Contains("已删除 3 个", Core.UninstallLauncher(dir, false, true));
            Assert.Null(Core.FindLauncherExe(dir));
            // The launcher-only uninstall also removes the desktop link but keeps the saves.
            Assert.False(File.Exists(link));
            Assert.True(Directory.Exists(Path.Combine(dir, ".minecraft", "saves", "world")));
            // With true as the first argument, the whole folder is removed.
            Core.UninstallLauncher(dir, true, false);
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void OwnDataRemovesLogsTempFilesAndTheAgreementRecord()
        {
            File.WriteAllText(Core.TempFile(".zip"), "x");
            Directory.CreateDirectory(Path.GetDirectoryName(Core.AgreementPath()));
            File.WriteAllText(Core.AgreementPath(), "x");
            // The temp download, the log folder and the agreement record all go, and the message
            // names both the logs and the agreement record.
            string msg = Core.UninstallOwnData(true, true);
            Assert.Contains("日志", msg);
            Assert.Contains("同意记录", msg);
            Assert.False(Directory.Exists(Path.GetDirectoryName(Core.LogPath())));
            Assert.False(File.Exists(Core.AgreementPath()));
            // A second run finds nothing left and returns an empty message.
            Assert.Equal("", Core.UninstallOwnData(true, true));
        }

        [Fact]
        public void ProtectedTargetsAreRootsSystemFoldersAndTheirParents()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The drive root, the profile (with or without a trailing separator), its parent, the
            // desktop and Downloads are all refused.
            Assert.True(Core.IsProtectedUninstallTarget(Path.GetPathRoot(home)));
            Assert.True(Core.IsProtectedUninstallTarget(home + Path.DirectorySeparatorChar));
            Assert.True(Core.IsProtectedUninstallTarget(Path.GetDirectoryName(home)));
            Assert.True(Core.IsProtectedUninstallTarget(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
            Assert.True(Core.IsProtectedUninstallTarget(Path.Combine(home, "Downloads")));
            // Folders below the profile or below Downloads may still be removed.
            Assert.False(Core.IsProtectedUninstallTarget(Path.Combine(home, "PCL")));
            Assert.False(Core.IsProtectedUninstallTarget(Path.Combine(home, "Downloads", "PCL")));
        }

        [Fact]
        public void CleanupStartDeletesItsPathsOnceTheProcessHasExited()
        {
            string dir = Installed(), file = Path.Combine(Stub.NewDir(), "PCL一键安装助手.ini");
            File.WriteAllText(file, "x");
            // The process being waited for sleeps two seconds, and the cleanup copy runs under
            // mono with its pid and both paths.
            using (Process waitFor = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false }))
            using (Process cleanup = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Core).Assembly.Location + "\" --cleanup "
                + waitFor.Id + " \"" + dir + "\" \"" + file + "\"") { UseShellExecute = false }))
            {
                // After one second the cleanup copy is still waiting and nothing is deleted;
                // within twenty seconds it has exited and both paths are gone.
                Assert.False(cleanup.WaitForExit(1000));
                Assert.True(Directory.Exists(dir));
                Assert.True(cleanup.WaitForExit(20000));
            }
            Assert.False(Directory.Exists(dir));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void SelfCheckPassesAndNamesTheFailingHost()
        {
            Stub.Point();
            long ms;
            // A passing check returns an empty string.
            Assert.Equal("", Core.DiagHttpGet("https://meloong.com/pcl", true, out ms));
            Assert.Equal("", Core.DiagHttpGet("https://github.com/PCL-Community/PCL-CE/releases", false, out ms));
            // With no system proxy set, the proxy info begins with 没有.
            Assert.StartsWith("没有", Core.SystemProxyInfo());
            Stub.Point("meloong.com");
            // Once the host is made to fail, the returned message contains its 503.
            Assert.Contains("503", Core.DiagHttpGet("https://meloong.com/pcl", true, out ms));
        }

        [Fact]
        public void DiagnosticsReportHasItsSectionsWithTheProfileMasked()
        {
            Stub.Point();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            Core.SetConfig("InstallDir", Path.Combine(home, "PCL"));
            Directory.CreateDirectory(Path.GetDirectoryName(Core.LogPath()));
            File.AppendAllText(Core.LogPath(), "最后一行日志\r\n");
            string r = Core.BuildDiagnostics();
            // The report must hold its four sections, the proxy mode, a SHA-256 line and the last
            // log line, with the profile written as %USERPROFILE%.
            foreach (string s in new[] { "[系统]", "[运行库]", "[网络]", "[程序]", "ProxyMode", "SHA-256", "最后一行日志", "%USERPROFILE%" })
                Assert.Contains(s, r);
            Assert.DoesNotContain(home + Path.DirectorySeparatorChar, r);
        }
    }
}
