/*
 * Starts the program in one of two ways. Given "--cleanup", a pid and some paths, it opens no
 * window, waits for that process to end and then deletes the paths. Otherwise, if no agreement
 * record exists yet, it shows the agreement and sponsor dialogs and writes the record. It then
 * shows the mode dialog and, from the choice, runs the download repair or the main window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PclInstaller
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // 后台删除任务（Core.StartSelfCleanup 启动的副本）：不显示界面
            if (args.Length >= 2 && args[0] == "--cleanup")
            {
                Cleanup(args);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The record file marks the agreement as given, so once it has been written, later
            // starts go straight to the mode dialog.
            if (!File.Exists(Core.AgreementPath()))
            {
                using (AgreementForm f = new AgreementForm(true))
                {
                    f.ShowDialog();
                    // Unless Agreed is set, the program ends here and nothing is recorded.
                    if (!f.Agreed) return;
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Core.AgreementPath()));
                    File.WriteAllText(Core.AgreementPath(), "同意时间=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        + "\r\n版本=" + Application.ProductVersion + "\r\n", Encoding.UTF8);
                }
                catch { }
                using (SponsorForm s = new SponsorForm()) s.ShowDialog();
            }
            int choice;
            using (ModeForm m = new ModeForm())
            {
                m.ShowDialog();
                choice = m.Choice;
            }
            // Any value other than 1 or 2 ends the program without further work.
            if (choice == 1)
            {
                string msg;
                bool ok = Core.RepairGameDownload(out msg);
                MessageBox.Show(msg, ok ? "修复完成" : "修复失败", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            else if (choice == 2)
            {
                Application.Run(new MainForm());
            }
        }

        // 等本程序（pid）退出，再删除给定的路径
        static void Cleanup(string[] args)
        {
            // If the pid does not parse, there is no wait and deletion starts at once.
            int pid;
            // 按 pid 轮询（Mono 下 WaitForExit 不等非子进程）；进程没了 GetProcessById 会抛异常
            if (int.TryParse(args[1], out pid))
                while (true)
                {
                    // GetProcessById throws once the pid is gone, and that also ends the wait, as
                    // does a process that is still found but has exited.
                    try { using (Process p = Process.GetProcessById(pid)) if (p.HasExited) break; }
                    catch { break; }
                    Thread.Sleep(300);
                }
            // The paths to delete start at args[2], after the flag and the pid.
            for (int i = 2; i < args.Length; i++) Core.DeletePath(args[i], true);
        }
    }
}
