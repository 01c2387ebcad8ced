/*
 * Tests the runtime checks and installs, the fetching, verifying, asking about and applying of
 * program updates, and the version comparison, all through Core's static members. Each network
 * test calls Stub.Point first, and passing it a host name makes the calls that use that host fail.
 * The tests share Core's static AskProceedUnverified hook, and the update test rewrites the
 * program's own assembly file in place.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PclInstaller;
using Xunit;

namespace PclInstaller.Tests
{
    // .NET runtimes and the program's own update, against the stand-in server.
    public class UpdateTests
    {
        [Fact]
        public void MissingDesktopRuntimeIsDownloadedAndRunQuietly()
        {
            Stub.Point();
            // CheckRuntime returns the name it was given when that runtime is missing, and null
            // for "无" (none).
            string missing = Core.CheckRuntime(".NET 10 桌面运行时");
            Assert.Equal(".NET 10 桌面运行时", missing);
            string msg;
            // msg reports the installer's exit code.
            Core.InstallRuntime(missing, null, out msg);
            Assert.Contains("退出代码 0", msg);
            // The desktop runtime installer must have been started with these silent switches.
            Assert.Contains("/install /quiet /norestart", Stub.StandInLog());
        }

        [Fact]
        public void FrameworkComesFromTheShareAndRuntimeNamesAreRead()
        {
            Stub.Point();
            Assert.Equal(".NET Framework 4.8", Core.CheckRuntime(".NET Framework 4.8"));
            Assert.Equal(".NET 8 桌面运行时", Core.CheckRuntime(".NET 8 桌面运行时"));
            Assert.Null(Core.CheckRuntime("无"));
            string msg;
            Core.InstallRuntime(".NET Framework 4.8", null, out msg);
            // The Framework installer takes a different, shorter switch set.
            Assert.Contains("/q /norestart", Stub.StandInLog());
            // Once this host fails, installing the Framework throws an exception whose message
            // contains "没有找到" (not found).
            Stub.Point("drive-pc.quark.cn");
            Assert.Contains("没有找到", Assert.ThrowsAny<Exception>(() => Core.InstallRuntime(".NET Framework 4.8", null, out msg)).Message);
        }

        [Fact]
        public void UpdateIsFetchedVerifiedAskedAboutAndReplacesTheProgram()
        {
            Stub.Point();
            string err, msg, newFile, self = typeof(Core).Assembly.Location;
            Core.UpdateInfo u = Core.FetchUpdate(out err);
            Assert.Equal("v2.13", u.Version);
            Assert.True(Core.IsNewer(u.Version));
            string asked = null;
            // The hook records the reason it was asked with and agrees, so the unsigned download
            // goes ahead.
            Core.AskProceedUnverified = delegate(string reason) { asked = reason; return true; };
            Assert.True(Core.ApplyUpdate(u, null, out msg, out newFile));
            Assert.Contains("没有数字签名", asked);
            // The download replaces the running assembly, whose hash must then equal the published
            // one, and the previous copy stays as .old until CleanupUpdateLeftovers deletes it.
            Assert.Equal(self, newFile);
            Assert.Equal(u.Sha256, Core.Sha256File(self));
            Assert.True(File.Exists(self + ".old"));
            Core.CleanupUpdateLeftovers();
            Assert.False(File.Exists(self + ".old"));
            // With the release host failing, FetchUpdate returns null and err carries the 503
            // status.
            Stub.Point("api.github.com");
            Assert.Null(Core.FetchUpdate(out err));
            Assert.Contains("503", err);
        }

        [Fact]
        public void UpdateWithoutOrWithAWrongHashOrDeclinedLeavesTheProgramAsItWas()
        {
            Stub.Point();
            string err, msg, newFile, self = typeof(Core).Assembly.Location, before = Core.Sha256File(self);
            Core.UpdateInfo u = Core.FetchUpdate(out err);
            // Declining the unsigned prompt cancels before anything is replaced.
            Core.AskProceedUnverified = delegate { return false; };
            Assert.False(Core.ApplyUpdate(u, null, out msg, out newFile));
            Assert.Contains("已取消", msg);
            Core.AskProceedUnverified = delegate { return true; };
            // The edited URL points at a file that does not exist, so the download fails.
            u.Url = u.Url.Replace("PCL", "Missing");
            Assert.False(Core.ApplyUpdate(u, null, out msg, out newFile));
            u = Core.FetchUpdate(out err);
            // A hash that does not match is refused with a checksum ("校验") message.
            u.Sha256 = new string('0', 64);
            Assert.False(Core.ApplyUpdate(u, null, out msg, out newFile));
            Assert.Contains("校验", msg);
            u.Sha256 = "";
            Assert.False(Core.ApplyUpdate(u, null, out msg, out newFile));
            Assert.Contains("SHA-256", msg);
            // Every refused attempt leaves the program's hash unchanged and no .old copy behind.
            Assert.Equal(before, Core.Sha256File(self));
            Assert.False(File.Exists(self + ".old"));
            // the main window's new-version dialog closed with its close button neither skips nor updates
            MainForm main = null;
            // seen is expected to hold the type names of the forms in the order they appeared, and
            // the callback closes every form except the main window and then schedules the main
            // window's close.
            var seen = Ui.Run(delegate { main = new MainForm(); Application.Run(main); }, delegate(Form f)
            {
                if (f is MainForm) return;
                f.Close();
                Ui.CloseLater(main);
            });
            Assert.Equal(new[] { "MainForm", "Form" }, seen.ToArray());
            // Closing the dialog must not store a skipped version.
            Assert.Equal("", Core.GetConfig("SkippedUpdate", ""));
            Assert.Equal(before, Core.Sha256File(self));
        }

        [Fact]
        public void VersionsAboveTheOwnFileVersionAreNewer()
        {
            Assert.True(Core.IsNewer("v2.13"));
            Assert.True(Core.IsNewer("2.12.1"));
            Assert.True(Core.IsNewer("3"));
            // These cases show the comparison is numeric against a file version of 2.12, so 2.12.1
            // is newer, 2.9.9 is older, trailing zeros count as equal, and "latest" is not newer.
            Assert.False(Core.IsNewer("v2.12"));
            Assert.False(Core.IsNewer("2.12.0.0"));
            Assert.False(Core.IsNewer("2.9.9"));
            Assert.False(Core.IsNewer("latest"));
        }
    }
}
