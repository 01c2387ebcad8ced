/*
 * Drives the start of the program and its settings. Program.Main runs in this process through the
 * assembly entry point, with the forms answered by a handler, so the tests can check the order of
 * dialogs and what the start leaves behind: the agreement record, the registry values written by
 * the repair, and a second start that shows only the mode dialog. Further tests read back config
 * values, check that the main window falls back to the default folder, check that the log masks
 * the profile path and that FileLog switches the log file on and off, and check what the credits,
 * agreement, disclaimer and source dialogs show.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using PclInstaller;
using Xunit;

namespace PclInstaller.Tests
{
    // The start: agreement, sponsor prompt, mode choice and repair; settings, log and the credits dialogs.
    public class StartTests
    {
        static void Start(params string[] args)
        {
            // Main takes a single string array, so args is wrapped in an object array as its one
            // argument.
            typeof(Core).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void FirstStartAsksAgreementAndSponsorOnceThenRepairSetsOfficialSources()
        {
            // Deleting the record makes this run a first start.
            File.Delete(Core.AgreementPath());
            var seen = Ui.Run(delegate { Start(); }, delegate(Form f)
            {
                if (f is AgreementForm) Ui.Click(f, "同意并继续");
                else if (f is SponsorForm) Ui.Click(f, "② 不赞助，直接使用");
                else if (f is ModeForm) Ui.Click(f, "① 修复 PCL 不能下载原版游戏");
                else f.Close();   // the repair's message box
            });
            // Only the first three forms are compared, because the repair's message box comes
            // after them.
            Assert.Equal(new[] { "AgreementForm", "SponsorForm", "ModeForm" }, seen.GetRange(0, 3).ToArray());
            Assert.True(File.Exists(Core.AgreementPath()));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\PCL"))
            {
                // The repair is expected to leave "2" in ToolDownloadSource and
                // ToolDownloadVersion under the current user's Software\PCL key.
                Assert.Equal("2", k.GetValue("ToolDownloadSource"));
                Assert.Equal("2", k.GetValue("ToolDownloadVersion"));
            }
            // the next start asks only for the mode; closing it ends the program
            seen = Ui.Run(delegate { Start(); }, delegate(Form f) { f.Close(); });
            Assert.Equal(new[] { "ModeForm" }, seen.ToArray());
        }

        [Fact]
        public void DecliningTheAgreementEndsTheProgramWithoutRecord()
        {
            File.Delete(Core.AgreementPath());
            var seen = Ui.Run(delegate { Start(); }, delegate(Form f) { Ui.Click(f, "不同意并退出"); });
            Assert.Equal(new[] { "AgreementForm" }, seen.ToArray());
            // Declining writes no record, so the next start asks again.
            Assert.False(File.Exists(Core.AgreementPath()));
        }

        [Fact]
        public void SettingsAreReadBackAndMainWindowUsesTheRememberedFolder()
        {
            Stub.Point();
            string dir = Stub.NewDir();
            Core.SetConfig("InstallDir", "/nowhere");
            // Setting the same key twice leaves a single InstallDir line holding the later value.
            Core.SetConfig("InstallDir", dir);
            Core.SetConfig("FileLog", "0");
            Assert.Equal(dir, Core.GetConfig("InstallDir", ""));
            Assert.Single(File.ReadAllLines(Core.ConfigPath()), l => l.StartsWith("InstallDir="));
            Assert.Equal("x", Core.GetConfig("Missing", "x"));
            // A FileLog value of "0" turns file logging off.
            Assert.False(Core.FileLogEnabled);
            using (MainForm f = new MainForm())
                Assert.Equal(dir, Ui.Find<TextBox>(f, t => t.Location.Y == 82).Text);
            // a remembered folder that is gone gives the default again
            Directory.Delete(dir);
            using (MainForm f = new MainForm())
                Assert.Equal(Core.DefaultInstallDir(), Ui.Find<TextBox>(f, t => t.Location.Y == 82).Text);
        }

        [Fact]
        public void LogGoesToTheLogFileMaskedUnlessTurnedOff()
        {
            Stub.Point();
            Core.SetConfig("FileLog", "0");
            Directory.CreateDirectory(Path.GetDirectoryName(Core.LogPath()));
            // The log file is removed first, so its absence shows that opening the window wrote
            // nothing while FileLog was "0".
            File.Delete(Core.LogPath());
            MethodInfo log = typeof(MainForm).GetMethod("Log", BindingFlags.NonPublic | BindingFlags.Instance);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            using (MainForm f = new MainForm())
            {
                Assert.False(File.Exists(Core.LogPath()));
                // Turning FileLog on after the window has opened still applies to the next Log
                // call.
                Core.SetConfig("FileLog", "1");
                log.Invoke(f, new object[] { "安装完成，主程序：" + Path.Combine(home, "PCL", "x.exe") });
            }
            string text = File.ReadAllText(Core.LogPath());
            Assert.Contains("%USERPROFILE%", text);
            // The profile path in a logged line becomes %USERPROFILE%, so the home path followed
            // by a separator never appears.
            Assert.DoesNotContain(home + Path.DirectorySeparatorChar, text);
        }

        [Fact]
        public void CreditsDialogsShowTheTextsAndTheProgramsOwnSource()
        {
            using (CreditsForm f = new CreditsForm())
            {
                Assert.Contains("PCL", Ui.Find<TextBox>(f, t => true).Text);
                // the close button stays clear of the sponsor button, also at the smallest size
                Button close = Ui.Find<Button>(f, b => b.Text == "关闭"), sponsor = Ui.Find<Button>(f, b => b.Text == "赞助作者");
                Assert.True(close.Left > sponsor.Right);
                f.Size = f.MinimumSize;
                Assert.True(close.Left > sponsor.Right, close.Left + " " + sponsor.Right);
            }
            using (AgreementForm f = new AgreementForm(false))
                Assert.Equal(Core.AgreementText.Replace("\n", "\r\n"), Ui.Find<TextBox>(f, t => true).Text);
            using (DisclaimerForm f = new DisclaimerForm())
                Assert.Equal(Core.DisclaimerText.Replace("\n", "\r\n"), Ui.Find<TextBox>(f, t => true).Text);
            using (SourceForm f = new SourceForm())
            {
                string src = Ui.Find<TextBox>(f, t => true).Text;
                // SourceForm shows the program's own source, which must contain both MainForm and
                // Core, and its save button must be enabled.
                Assert.Contains("class MainForm", src);
                Assert.Contains("class Core", src);
                Assert.True(Ui.Find<Button>(f, b => b.Text == "保存为文件").Enabled);
            }
        }
    }
}
