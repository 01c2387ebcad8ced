/*
 * The installer's main window: it builds its controls by hand, then runs each long job (automatic
 * install, install from a local file, download only, runtime install, network check, update) on a
 * background thread. While a job runs, the busy flag and SetBusy stop most buttons from starting a
 * second one. Worker threads reach the UI only through Log, SetStatus, SetBusy, AskUI, Invoke and
 * BeginInvoke. The calls that ask the user something block the worker until the user answers.
 * Downloads go through TryDownload, are checked by VerifyDownloaded, and are unpacked by
 * Core.InstallPackage. AfterInstall then remembers the folder, logs a summary, and can create a
 * shortcut and start the launcher.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;

namespace PclInstaller {
    /// <summary>
    /// Dialogs are built by internal Create... methods that return the Form without showing it, and
    /// the Ask... methods show them. Most handlers that start work return early while busy is set.
    /// The cancel button and SetBusy share Core.CancelRequested with the running job.
    /// </summary>
    public class MainForm : AppForm {
        TextBox txtDir;
        /// <summary>
        /// Static. The constructor overwrites it with Core.PickFontFamily() before it builds any
        /// font from it, and every dialog copies this.Font rather than reading the field again.
        /// </summary>
        static string FontName = "Microsoft YaHei UI";
        CheckBox chkShortcut, chkLaunch;
        Button btnInstall, btnSite, btnOpen, btnVersion, btnRuntime, btnUninstall, btnCancel;
        /// <summary>
        /// CreateUninstallDialog creates both checkboxes anew every time it runs, and
        /// btnUninstall_Click reads them after that dialog closes. They stay null until the
        /// uninstall dialog has been built at least once.
        /// </summary>
        CheckBox cbRecycle, cbSelf;
        Label lblVersion = null;
        ProgressBar bar;
        Label lblStatus;
        TextBox txtLog;
        /// <summary>
        /// Null when the official build or nothing has been picked. Otherwise it holds the
        /// community version that InstallCommunity, btnRuntime_Click and the download-only path use
        /// first.
        /// </summary>
        VersionInfo selectedVersion = null;
        /// <summary>
        /// Null means "use Core.GetDefaultPick()". CreateVersionDialog uses it to reselect the same
        /// row by Tag and Official.
        /// </summary>
        PickItem selectedPick = null;  // 版本选择框里选中的条目（官方原版或社区版）
        /// <summary>
        /// Written only inside SetBusy, which always runs on the UI thread. It is read by handlers
        /// and by the update callback, and volatile keeps those reads from using a stale value.
        /// </summary>
        volatile bool busy = false;
        string lastExe = null;
        /// <summary>
        /// Static, so every window in the process writes to the same file, and the path is fixed by
        /// the first call to LogFilePath.
        /// </summary>
        static string logFilePath;    // 本次启动的日志文件（第一次写日志时创建）
        /// <summary>
        /// Serialises the size check, delete and append in Log, so a rotation never runs in the
        /// middle of another append.
        /// </summary>
        static readonly object logLock = new object();
        /// <summary>
        /// Each install path sets these just before AfterInstall. An empty value shows in the
        /// summary as the exe name or as "not recorded".
        /// </summary>
        string lastSource = "";        // 安装摘要：来源（官方/社区版/镜像）
        string lastVersionTag = "";    // 安装摘要：版本号

        /// <summary>
        /// Positions and sizes are written for 96 DPI, and AutoScaleMode.Dpi scales them once the
        /// form is created. Anchors decide which controls stretch or move when the window is
        /// resized.
        /// </summary>
        public MainForm() {
            Text = "PCL 我的世界启动器 - 一键安装  v2.12";
            ClientSize = new Size(620, 582);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimumSize = new Size(640, 594);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            // This must run before the Font assignment below, because every later control font is
            // built from FontName. Core.FontScale multiplies each point size, for example 9.5 ×
            // 1.2 = 11.4.
            FontName = Core.PickFontFamily();
            Font = new Font(FontName, 9.5f * Core.FontScale);
            BackColor = Color.White;
            ShowInTaskbar = true;

            Label title = new Label();
            title.Text = "PCL 我的世界启动器 · 一键安装助手";
            title.Font = new Font(FontName, 14 * Core.FontScale, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(30, 60, 110);
            title.Location = new Point(20, 16);
            title.AutoSize = true;
            Controls.Add(title);

            Label l1 = new Label();
            l1.Text = "第 1 步：选择安装位置（可以自己改，也可以点“浏览”选文件夹）";
            l1.Location = new Point(22, 58);
            l1.AutoSize = true;
            Controls.Add(l1);

            txtDir = new TextBox();
            txtDir.Location = new Point(24, 82);
            txtDir.Size = new Size(440, 26);
            txtDir.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The default folder stays unless a remembered folder is stored and still exists on
            // disk. Any error while reading the config also leaves the default.
            txtDir.Text = Core.DefaultInstallDir();
            try {
                string remembered = Core.GetConfig("InstallDir", "");
                if (!string.IsNullOrEmpty(remembered) && Directory.Exists(remembered)) txtDir.Text = remembered;
            } catch { }
            Controls.Add(txtDir);

            Button btnBrowse = new Button();
            btnBrowse.Text = "浏览...";
            btnBrowse.Location = new Point(474, 80);
            btnBrowse.Size = new Size(120, 30);
            btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowse.Click += new EventHandler(btnBrowse_Click);
            Controls.Add(btnBrowse);

            chkShortcut = new CheckBox();
            chkShortcut.Text = "在桌面创建 PCL 快捷方式";
            chkShortcut.Checked = true;
            chkShortcut.Location = new Point(24, 116);
            chkShortcut.Size = new Size(280, 24);
            Controls.Add(chkShortcut);

            chkLaunch = new CheckBox();
            chkLaunch.Text = "安装完成后自动打开 PCL";
            chkLaunch.Checked = false;
            chkLaunch.Location = new Point(310, 116);
            chkLaunch.Size = new Size(280, 24);
            Controls.Add(chkLaunch);

            Label l2 = new Label();
            l2.Text = "第 2 步：点下面的按钮开始（小白只要点第一个按钮就行）";
            l2.Location = new Point(22, 148);
            l2.AutoSize = true;
            Controls.Add(l2);

            btnInstall = new Button();
            btnInstall.Text = "① 自动下载并安装（推荐）";
            btnInstall.Location = new Point(24, 172);
            btnInstall.Size = new Size(570, 56);
            btnInstall.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            btnInstall.Font = new Font(FontName, 11 * Core.FontScale, FontStyle.Bold);
            btnInstall.BackColor = Color.FromArgb(46, 160, 67);
            btnInstall.ForeColor = Color.White;
            btnInstall.FlatStyle = FlatStyle.Flat;
            btnInstall.Click += new EventHandler(btnInstall_Click);
            Controls.Add(btnInstall);

            lblVersion = new Label();
            lblVersion.Text = "当前版本：PCL 官方原版（默认，推荐）";
            lblVersion.Location = new Point(24, 242);
            lblVersion.Size = new Size(390, 24);
            lblVersion.Font = new Font(FontName, 9.5f * Core.FontScale, FontStyle.Bold);
            lblVersion.ForeColor = Color.FromArgb(30, 60, 110);
            lblVersion.AutoSize = true;
            Controls.Add(lblVersion);

            btnVersion = new Button();
            btnVersion.Text = "我不想要这个版本，换一个";
            btnVersion.Location = new Point(414, 238);
            btnVersion.Size = new Size(180, 30);
            btnVersion.AutoSize = true;
            btnVersion.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnVersion.Click += new EventHandler(btnVersion_Click);
            Controls.Add(btnVersion);

            lblStatus = new Label();
            lblStatus.Text = "准备就绪，等待开始。";
            lblStatus.Location = new Point(24, 274);
            lblStatus.Size = new Size(570, 22);
            lblStatus.AutoSize = true;
            Controls.Add(lblStatus);

            bar = new ProgressBar();
            bar.Location = new Point(24, 298);
            bar.Size = new Size(570, 22);
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            bar.Maximum = 100;
            Controls.Add(bar);

            txtLog = new TextBox();
            txtLog.Location = new Point(24, 330);
            txtLog.Size = new Size(570, 118);
            txtLog.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BackColor = Color.FromArgb(248, 248, 248);
            txtLog.Font = new Font(FontName, 9f * Core.FontScale);
            Controls.Add(txtLog);

            btnOpen = new Button();
            btnOpen.Text = "打开文件夹";
            btnOpen.Location = new Point(24, 456);
            btnOpen.Size = new Size(130, 30);
            btnOpen.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Stays disabled until AfterInstall enables it after a successful install.
            btnOpen.Enabled = false;
            btnOpen.Click += new EventHandler(btnOpen_Click);
            Controls.Add(btnOpen);

            btnRuntime = new Button();
            btnRuntime.Text = "装 .NET";
            btnRuntime.Location = new Point(164, 456);
            btnRuntime.Size = new Size(120, 30);
            btnRuntime.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnRuntime.Click += new EventHandler(btnRuntime_Click);
            Controls.Add(btnRuntime);

            btnUninstall = new Button();
            btnUninstall.Text = "一键卸载";
            btnUninstall.Location = new Point(294, 456);
            btnUninstall.Size = new Size(120, 30);
            btnUninstall.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnUninstall.Click += new EventHandler(btnUninstall_Click);
            Controls.Add(btnUninstall);

            Button btnDownloadOnly = new Button();
            btnDownloadOnly.Text = "只下载，不安装";
            btnDownloadOnly.Location = new Point(424, 456);
            btnDownloadOnly.Size = new Size(170, 30);
            btnDownloadOnly.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnDownloadOnly.Click += new EventHandler(btnDownloadOnly_Click);
            Controls.Add(btnDownloadOnly);

            btnSite = new Button();
            btnSite.Text = "去官网下载";
            btnSite.Location = new Point(24, 490);
            btnSite.Size = new Size(150, 30);
            btnSite.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnSite.Click += new EventHandler(btnSite_Click);
            Controls.Add(btnSite);

            Button btnDiag = new Button();
            btnDiag.Text = "网络自检";
            btnDiag.Location = new Point(184, 490);
            btnDiag.Size = new Size(150, 30);
            btnDiag.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnDiag.Click += new EventHandler(btnDiag_Click);
            Controls.Add(btnDiag);

            Button btnDiagExport = new Button();
            btnDiagExport.Text = "导出诊断报告";
            btnDiagExport.Location = new Point(344, 490);
            btnDiagExport.Size = new Size(150, 30);
            btnDiagExport.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnDiagExport.Click += new EventHandler(btnDiagExport_Click);
            Controls.Add(btnDiagExport);

            Button btnLocal = new Button();
            btnLocal.Text = "② 用我下载的 PCL 压缩包安装";
            btnLocal.Location = new Point(24, 524);
            btnLocal.Size = new Size(310, 30);
            btnLocal.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnLocal.Click += new EventHandler(btnLocal_Click);
            Controls.Add(btnLocal);

            btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Location = new Point(504, 270);
            btnCancel.Size = new Size(90, 26);
            btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCancel.Enabled = false;
            // This only raises Core.CancelRequested. The job stops at its own check points, such
            // as the start of each address in TryDownload, and SetBusy(false) clears the flag when
            // the job ends.
            btnCancel.Click += delegate {
                if (!busy) return;
                Core.CancelRequested = true;
                btnCancel.Enabled = false;
                Log("已发送取消请求，正在停止...");
                SetStatus(0, "正在取消...");
            };
            Controls.Add(btnCancel);

            Button btnCredits = new Button();
            btnCredits.Text = "制作人";
            // Placed from the initial client width: 620 − 20 − 90 = 510. The Right anchor then
            // keeps it in the top-right corner after a resize.
            btnCredits.Location = new Point(ClientSize.Width - 20 - 90, 16);
            btnCredits.Size = new Size(90, 28);
            btnCredits.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCredits.Click += delegate {
                CreditsForm f = new CreditsForm();
                // Passing manual = true makes CheckUpdateCore also show a box for "check failed"
                // and "already latest". The check runs on its own background thread and does not
                // call SetBusy.
                f.OnCheckUpdate = delegate {
                    if (busy) return;
                    Log("手动检查更新 ...");
                    SetStatus(0, "正在检查更新 ...");
                    new Thread(delegate() { CheckUpdateCore(true); }) { IsBackground = true }.Start();
                };
                f.ShowDialog(this);
                f.Dispose();
            };
            Controls.Add(btnCredits);

            Log("安全提示：如果杀毒软件报警，请先核对来源（作者官方网盘 / 官方 GitHub）、日志里的 SHA-256 和数字签名状态，");
            Log("不要不看来源就直接点“允许运行”；不放心可以点右上角“制作人”→“查看源代码”核对代码，或只用官方渠道下载的文件。");
            // Core may call this from a worker thread. AskUI runs the question on the UI thread
            // and returns true only when the user clicks Yes.
            Core.AskProceedUnverified = delegate(string reason) {
                return AskUI(reason, "签名校验未通过", MessageBoxButtons.YesNo) == DialogResult.Yes;
            };
            Log("程序版本 v2.12：默认安装 PCL 官方原版（作者官方网盘直连）。");
            Log("默认安装：PCL 官方原版（作者官方网盘直连，免登录、不用挂梯子、不用装运行库）。");
            Log("想换版本或换社区版：点“我不想要这个版本，换一个”。");
            // 窗口太高时按屏幕可用高度缩小
            try {
                // The window is kept shorter than the working area. For example, a working height
                // of 1040 gives a limit of 970, so 582 fits. The limit never goes below 380.
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                int maxH = wa.Height - 70;   // 给标题栏和任务栏留一点空间
                if (maxH < 380) maxH = 380;
                if (ClientSize.Height > maxH) ClientSize = new Size(ClientSize.Width, maxH);
            } catch { }
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-posts itself with BeginInvoke and
        /// returns at once, so lines keep the order they were posted in but the caller never waits
        /// for the write.
        /// </summary>
        void Log(string s) {
            if (txtLog.InvokeRequired) { txtLog.BeginInvoke((MethodInvoker)delegate { Log(s); }); return; }
            txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\r\n");
            // The text box always gets the line. The file copy is written only when
            // Core.FileLogEnabled is set.
            if (!Core.FileLogEnabled) return;
            // 同时写到日志文件
            // 写文件失败（权限/杀毒软件拦截）不影响安装，吞掉异常
            try {
                string p = LogFilePath();
                string dir = Path.GetDirectoryName(p);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                lock (logLock) {
                    // 日志超过约 1 MB 就删掉重写，不让它无限增大
                    FileInfo fi = new FileInfo(p);
                    // 1024 × 1024 = 1,048,576 bytes. Once the file is larger than that, it is
                    // deleted and the append below starts a new file without the startup header
                    // that LogFilePath wrote.
                    if (fi.Exists && fi.Length > 1024 * 1024) {
                        try { File.Delete(p); } catch { }
                    }
                    // The file line has the full date and passes through Core.Mask. The on-screen
                    // line has only the time and the unmasked text.
                    File.AppendAllText(p, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] "
                        + Core.Mask(s) + "\r\n", Encoding.UTF8);
                }
            } catch { }
        }

        /// <summary>
        /// The first call fixes the path from Core.LogPath(), creates its folder and appends a
        /// startup separator line. If that fails, the path is still cached and returned.
        /// </summary>
        static string LogFilePath() {
            if (logFilePath == null) {
                logFilePath = Core.LogPath();
                try {
                    string dir = Path.GetDirectoryName(logFilePath);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.AppendAllText(logFilePath,
                        "\r\n===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " 启动 =====\r\n", Encoding.UTF8);
                } catch { }
            }
            return logFilePath;
        }

        /// <summary>
        /// Values outside 0..100, such as the −1 the install steps pass, change only the text and
        /// leave the bar where it was.
        /// </summary>
        void SetStatus(int percent, string msg) {
            if (lblStatus.InvokeRequired) { lblStatus.BeginInvoke((MethodInvoker)delegate { SetStatus(percent, msg); }); return; }
            lblStatus.Text = msg;
            if (percent >= 0 && percent <= 100) bar.Value = percent;
        }

        /// <summary>
        /// Only the install and cancel buttons are toggled here. Other buttons stay enabled and
        /// rely on their own busy check. Clearing busy also resets CancelRequested, so a cancel
        /// meant for the finished job does not hit the next one.
        /// </summary>
        void SetBusy(bool b) {
            if (btnInstall.InvokeRequired) { btnInstall.BeginInvoke((MethodInvoker)delegate { SetBusy(b); }); return; }
            busy = b;
            btnInstall.Enabled = !b;
            if (btnCancel != null) {
                btnCancel.Enabled = b;
                if (!b) Core.CancelRequested = false;
            }
        }

        void btnBrowse_Click(object sender, EventArgs e) {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "请选择 PCL 的安装位置";
            dlg.ShowNewFolderButton = true;
            if (dlg.ShowDialog(this) == DialogResult.OK) txtDir.Text = dlg.SelectedPath;
        }

        /// <summary>
        /// Invoke runs the message box on the UI thread and blocks a calling worker until the user
        /// answers. Called on the UI thread, it runs straight away.
        /// </summary>
        DialogResult AskUI(string text, string caption, MessageBoxButtons buttons) {
            return (DialogResult)Invoke((Func<DialogResult>)delegate {
                return MessageBox.Show(this, text, caption, buttons, MessageBoxIcon.Question);
            });
        }

        // 官方原版装不上时弹出：让用户选下一步（重试 / 换社区版 / 填分享链接 / 去官网）
        string AskOfficialFail(string reason) {
            // Choice 0 maps to "retry", 1 to "community" and 2 to "manual". Index 3, and −1 when
            // the dialog is closed from its title bar, both become "cancel". An empty reason is
            // shown as "unknown reason".
            int c = (int)Invoke((Func<int>)delegate {
                return AskChoice("官方原版没连上",
                    "官方原版没弄下来：" + (reason.Length > 0 ? Core.Short(reason) : "未知原因") +
                    "\r\n\r\n最常见的原因是【开着梯子 / VPN】：PCL 官方网盘是国内服务，程序会绕过系统代理直连，"
                    + "但如果梯子是全局模式（TUN/虚拟网卡）还是会连不上，先把梯子关掉再重试基本就好。"
                    + "\r\n也可能是作者换了分享链接，这时可以自己填新的分享链接。",
                    new string[] { "再试一次官方原版", "改用社区版安装", "我手动填分享链接", "算了，我自己去官网下载" });
            });
            if (c == 0) return "retry";
            if (c == 1) return "community";
            if (c == 2) return "manual";
            return "cancel";
        }

        // 简单的选择框：点哪个选项，就返回哪个选项的编号
        int AskChoice(string title, string text, string[] options) {
            // A one-element array lets the button handler in CreateChoiceDialog write the chosen
            // index back. It stays −1 if the dialog closes without a button click.
            int[] result = new int[] { -1 };
            Form dlg = CreateChoiceDialog(title, text, options, result);
            dlg.ShowDialog(this);
            dlg.Dispose();
            return result[0];
        }

        // 可测试的选择框（"再试一次 / 改用社区版 / ..." 的弹窗由这个构造）
        internal Form CreateChoiceDialog(string title, string text, string[] options, int[] result) {
            Form dlg = NewForm();
            dlg.Text = title;
            dlg.Font = this.Font;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            int w = 560;
            // The first height guess is 60 + 40 per option, for example 220 for four options. The
            // real height is fixed below once the wrapped label height is known.
            dlg.ClientSize = new Size(w, 60 + 40 * options.Length);
            Label l = new Label();
            l.Location = new Point(16, 14);
            l.AutoSize = true;
            l.MaximumSize = new Size(w - 32, 0);
            l.Text = text;
            dlg.Controls.Add(l);
            int y = l.Bottom + 12;
            for (int i = 0; i < options.Length; i++) {
                int idx = i;
                Button b = new Button();
                b.Text = options[i];
                b.Size = new Size(w - 32, 32);
                b.Location = new Point(16, y);
                // idx is a copy made for each loop pass, so each button reports its own index and
                // not the final value of i.
                b.Click += delegate { result[0] = idx; dlg.DialogResult = DialogResult.OK; };
                dlg.Controls.Add(b);
                y += 36;
            }
            // This grows the dialog, and never shrinks it, to fit the buttons plus a margin.
            // Example: a label ending at 40 gives y = 52, four buttons move y to 196, need = 248 >
            // 220, so the height becomes 248.
            int need = y + 52;
            if (need > dlg.ClientSize.Height) dlg.ClientSize = new Size(w, need);
            return dlg;
        }

        // 弹窗让用户粘贴自己的分享链接，返回里面认出的分享 ID（认不出返回空串）
        string AskShareId() {
            // The text is read before Dispose. Cancel or an unrecognised link both return "",
            // which DoAutoInstall treats as "go back to the choice dialog".
            TextBox txtLink; Form dlg = CreateShareIdDialog(out txtLink);
            bool ok = dlg.ShowDialog(this) == DialogResult.OK;
            string input = txtLink.Text.Trim();
            dlg.Dispose();
            if (!ok) return "";
            string id = Core.ExtractShareId(input);
            if (id.Length == 0) { MessageBox.Show(this, "没认出分享 ID，请把链接整段粘进来试试。", "没能识别",
                       MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return ""; }
            // A recognised ID is saved under OfficialShareId before it is returned, so it is still
            // there the next time the program starts.
            Core.SetConfig("OfficialShareId", id);
            Log("已记住手动填写的分享 ID：" + id);
            return id;
        }

        // 可测试的输入框（"手动填分享链接" 弹窗由这个构造）
        internal Form CreateShareIdDialog(out TextBox input) {
            Form dlg = NewForm();
            dlg.Text = "手动填分享链接";
            dlg.ClientSize = new Size(560, 230);
            dlg.Font = this.Font;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false; dlg.MinimizeBox = false;
            Label l = new Label();
            l.Location = new Point(16, 14); l.AutoSize = true; l.MaximumSize = new Size(526, 0);
            l.Text = "把 PCL 作者官方网盘的分享链接整段粘进来（例如 https://pan.quark.cn/s/xxxxxxxx），"
                   + "程序会自动取出里面的分享 ID，并记住它（下次直接用）。";
            dlg.Controls.Add(l);
            TextBox t = new TextBox();
            t.Location = new Point(16, l.Bottom + 10); t.Size = new Size(526, 26);
            dlg.Controls.Add(t); input = t;
            Label l2 = new Label();
            l2.Location = new Point(16, t.Bottom + 8); l2.AutoSize = true; l2.MaximumSize = new Size(526, 0);
            l2.ForeColor = Color.FromArgb(90, 90, 90);
            l2.Text = "提示：链接要在浏览器里能正常打开、能看到 PCL 的安装包才有用。";
            dlg.Controls.Add(l2);
            Button ok = new Button();
            ok.Text = "确定"; ok.Size = new Size(110, 32);
            // Buttons are placed from the fixed 560 × 230 size. OK starts at 560 − 16 − 110 − 10 −
            // 100 = 324 and Cancel at 444, both at y = 184. The height does not change with the
            // label text.
            ok.Location = new Point(dlg.ClientSize.Width - 16 - 110 - 10 - 100, dlg.ClientSize.Height - 46);
            ok.DialogResult = DialogResult.OK;
            dlg.Controls.Add(ok); dlg.AcceptButton = ok;
            Button cancel = new Button();
            cancel.Text = "取消"; cancel.Size = new Size(100, 32);
            cancel.Location = new Point(dlg.ClientSize.Width - 16 - 100, dlg.ClientSize.Height - 46);
            cancel.DialogResult = DialogResult.Cancel;
            dlg.Controls.Add(cancel); dlg.CancelButton = cancel;
            return dlg;
        }

        /// <summary>
        /// The probes run in order on a worker thread, and each logs its own result, so one failure
        /// does not stop the rest. The finally block clears busy even if a probe throws.
        /// </summary>
        void btnDiag_Click(object sender, EventArgs e) {
            if (busy) return;
            SetBusy(true);
            new Thread(delegate() {
                try {
                    Log("=== 网络自检开始 ===");
                    Log("系统代理（梯子）：" + Core.SystemProxyInfo());
                    long ms;
                    // The boolean is true for the two probes logged as direct and false for the
                    // one logged as going through the system proxy.
                    string e1 = Core.DiagHttpGet("https://meloong.com/pcl", true, out ms);
                    Log("1. PCL 官网（直连）：" + (e1.Length == 0 ? "正常 " + ms + "ms" : "失败 - " + e1));
                    string e2 = Core.DiagHttpGet("https://afdian.com/api/post/get-detail?post_id=0164034c016c11ebafcb52540025c377", true, out ms);
                    Log("2. 官方公告接口（直连）：" + (e2.Length == 0 ? "正常 " + ms + "ms" : "失败 - " + e2));
                    string sc, fe;
                    List<PickItem> files = Core.GetOfficialFiles(out sc, out fe);
                    if (files.Count > 0) {
                        string latest = "";
                        // Reports the first file name ending in .zip in list order as the newest.
                        // The name is left empty when no .zip is listed.
                        for (int i = 0; i < files.Count; i++) if (files[i].Tag.ToLowerInvariant().EndsWith(".zip")) { latest = files[i].Tag; break; }
                        Log("3. 官方网盘（直连）：正常，找到 " + files.Count + " 个文件，最新：" + latest);
                    } else {
                        Log("3. 官方网盘（直连）：失败 - " + fe);
                    }
                    string e4 = Core.DiagHttpGet("https://github.com/PCL-Community/PCL-CE/releases", false, out ms);
                    Log("4. GitHub（社区版下载源，走系统代理）：" + (e4.Length == 0 ? "正常 " + ms + "ms" : "失败 - " + e4));
                    Log("结论：第 1~3 项失败 = 装不了官方原版（多半是梯子/网络）；第 4 项失败 = 社区版也下不动。");
                    Log("日志文件：" + LogFilePath());
                    Log("=== 网络自检结束 ===");
                } finally {
                    SetBusy(false);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The list is fetched synchronously on the UI thread, so the wait cursor is the only
        /// feedback until BuildPickItems returns.
        /// </summary>
        void btnVersion_Click(object sender, EventArgs e) {
            if (busy) return;
            this.Cursor = Cursors.WaitCursor;
            SetStatus(0, "正在获取版本列表（含官方原版）...");
            string err;
            List<PickItem> list = BuildPickItems(out err);
            this.Cursor = Cursors.Default;
            SetStatus(0, "版本列表已获取，请选择。");

            ListView lv; Form dlg = CreateVersionDialog(list, err, out lv);
            if (dlg.ShowDialog(this) == DialogResult.OK && lv.SelectedItems.Count > 0) {
                PickItem pick = (PickItem)lv.SelectedItems[0].Tag;
                selectedPick = pick;
                // An official pick clears selectedVersion. btnRuntime_Click then checks the .NET
                // 10 desktop runtime, and InstallCommunity does not reuse an older community
                // choice.
                selectedVersion = pick.Official ? null : pick.Ver;
                lblVersion.Text = "当前版本：" + pick.Tag + "（" + (pick.Official ? "官方原版" : pick.Note) + "）";
                Log("已选择版本：" + pick.Tag + "，" + pick.Note);
            }
            dlg.Dispose();
        }

        // 官方安装包（第一行）+ 社区版（之后几行）
        List<PickItem> BuildPickItems(out string err) {
            // Official .zip entries come first, then one entry per community version. Fid "beta"
            // marks pre-release builds for the source column of the version dialog.
            List<PickItem> list = new List<PickItem>();
            err = "";
            string officialErr = "";
            try {
                string sc;
                var files = Core.GetOfficialFiles(out sc, out officialErr);
                for (int i = 0; i < files.Count; i++) if (files[i].Tag.ToLowerInvariant().EndsWith(".zip")) { list.Add(files[i]); }
            } catch (Exception ex) { officialErr = Core.Short(ex.Message); }
            string e;
            List<VersionInfo> vs = Core.GetVersions(out e);
            for (int i = 0; i < vs.Count; i++) {
                PickItem p = new PickItem();
                p.Official = false;
                p.Tag = "PCL 社区版 " + vs[i].Tag;
                p.VersionTag = vs[i].Tag;
                p.Note = vs[i].Note;
                p.Ver = vs[i];
                p.Fid = vs[i].Beta ? "beta" : "";
                list.Add(p);
            }
            if (e.Length > 0) err = e;
            // When both lists fail, err becomes "<community error>；<official-list label><official
            // error>". When only one fails, it holds only that message.
            if (officialErr.Length > 0) err = (err.Length > 0 ? err + "；" : "") + "官方原版列表：" + officialErr;
            return list;
        }

        // 列宽按内容自动撑开：官方版本号（如 2.12.0-20260506-c80f87b）很长，不撑开会被裁掉
        static void AutoFitColumns(ListView lv) {
            // Each column width is the larger of header + 34 and each cell + 30, capped at 440.
            // Example: a header measuring 80 gives 114, a cell of 300 raises it to 330, and a cell
            // of 500 is capped at 440.
            try {
                using (Graphics g = lv.CreateGraphics()) {
                    for (int c = 0; c < lv.Columns.Count; c++) {
                        int w = MeasureWidest(lv, g, lv.Columns[c].Text) + 34;
                        for (int i = 0; i < lv.Items.Count; i++) {
                            string s = lv.Items[i].SubItems[c].Text;
                            int iw = MeasureWidest(lv, g, s) + 30;
                            if (iw > w) w = iw;
                        }
                        // Any exception skips the remaining columns and leaves them at the widths
                        // given in Columns.Add.
                        if (w > 440) w = 440;     // 最长也不要超过 440
                        lv.Columns[c].Width = w;
                    }
                }
                lv.Scrollable = true;
            } catch { }
        }

        /// <summary>
        /// GDI+ and GDI can measure the same string differently, so the larger of the two is used
        /// to keep text from being cut off.
        /// </summary>
        static int MeasureWidest(ListView lv, Graphics g, string text) {
            int a = (int)g.MeasureString(text, lv.Font).Width;
            int b = TextRenderer.MeasureText(text, lv.Font).Width;
            return a > b ? a : b;
        }

        // 可测试的版本选择弹窗（ListView + 说明 + 确定/取消 + 错误提示）
        internal Form CreateVersionDialog(List<PickItem> list, string err, out ListView lvOut) {
            // Controls are first added at fixed positions, then moved again relative to the bottom
            // edge once the tip label's real height is known.
            Form dlg = NewForm();
            dlg.Text = "换一个版本";
            dlg.ClientSize = new Size(720, 470);
            dlg.Font = this.Font;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.Sizable;
            dlg.MinimumSize = new Size(620, 430);
            dlg.MaximizeBox = true; dlg.MinimizeBox = false;

            Label l = new Label();
            l.Text = "★ 官方原版：官网 meloong.com/pcl 发布的 PCL 正式版（产品名 Plain Craft Launcher 开头，文件名 Plain Craft Launcher 2.exe）。\r\n"
                   + "社区版：PCL CE（产品名带 Community Edition，文件名 PCL2_CE_...）。";
            l.Location = new Point(14, 12);
            l.AutoSize = true;
            l.MaximumSize = new Size(dlg.ClientSize.Width - 30, 0);
            dlg.Controls.Add(l);

            ListView lv = new ListView();
            lv.Font = this.Font;
            lv.Location = new Point(14, 52);
            lv.Size = new Size(dlg.ClientSize.Width - 28, 280);
            lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.MultiSelect = false;
            lv.Columns.Add("版本 / 文件名", 250);
            lv.Columns.Add("需要的运行库", 200);
            lv.Columns.Add("来源", 235);
            lvOut = lv;
            for (int i = 0; i < list.Count; i++) {
                ListViewItem it = new ListViewItem(list[i].Tag);
                it.SubItems.Add(list[i].Note);
                string src;
                if (list[i].Official) src = "★ 官方原版";
                else src = list[i].Fid == "beta" ? "社区版 · 测试版" : "社区版 · 正式版";
                it.SubItems.Add(src);
                it.Tag = list[i];
                lv.Items.Add(it);
                // A row is preselected only when both Tag and Official match the current pick.
                // When nothing matches, the first row is selected below.
                if (selectedPick != null && selectedPick.Tag == list[i].Tag && selectedPick.Official == list[i].Official) it.Selected = true;
            }
            if (lv.SelectedItems.Count == 0 && lv.Items.Count > 0) { lv.Items[0].Selected = true; lv.EnsureVisible(0); }
            AutoFitColumns(lv);
            dlg.Controls.Add(lv);

            Label tip = new Label();
            tip.Location = new Point(14, 340);
            tip.AutoSize = true;
            tip.MaximumSize = new Size(dlg.ClientSize.Width - 30, 0);
            tip.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tip.ForeColor = Color.FromArgb(90, 90, 90);
            // The tip shows the error text whenever BuildPickItems reported one. Otherwise it
            // tells the user that OK starts the install with that choice.
            tip.Text = err.Length > 0 ? "联网获取版本列表失败（" + err + "），下面是内置的常用版本。"
                                       : "点“确定”后，主界面会自动用你选的版本安装。";
            dlg.Controls.Add(tip);

            Button ok = new Button();
            ok.Text = "确定"; ok.DialogResult = DialogResult.OK;
            ok.Location = new Point(496, 410);
            ok.Size = new Size(90, 30); ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            dlg.Controls.Add(ok);
            Button cancel = new Button();
            cancel.Text = "取消"; cancel.DialogResult = DialogResult.Cancel;
            cancel.Location = new Point(596, 410);
            cancel.Size = new Size(90, 30); cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            dlg.Controls.Add(cancel);
            dlg.AcceptButton = ok; dlg.CancelButton = cancel;

            // 按钮/说明按窗口底部重新定位（列表铺满剩余空间），避免某种 DPI 下把按钮挤出窗口
            int btnTop = dlg.ClientSize.Height - 40;
            // At the starting size of 720 × 470, btnTop is 430, OK sits at x = 720 − 14 − 90 − 10
            // − 90 = 516 and Cancel at x = 616.
            ok.Location = new Point(dlg.ClientSize.Width - 14 - 90 - 10 - 90, btnTop);
            cancel.Location = new Point(dlg.ClientSize.Width - 14 - 90, btnTop);
            tip.Location = new Point(14, btnTop - 8 - tip.Height);
            lv.Location = new Point(14, l.Bottom + 8);
            // The list takes all the height between the intro label and the tip, with an 8-pixel
            // gap on each side.
            int lvh = tip.Top - 8 - lv.Top;
            if (lvh < 140) {     // 空间太小就把窗口撑高一点
                lvh = 140;
                // Growing the window works out to a final list height of 150, not 140. Example:
                // lv.Top = 60 and a tip height of 20 give a height of 286, btnTop 246, tip.Top
                // 218, and lvh = 218 − 8 − 60 = 150.
                dlg.ClientSize = new Size(dlg.ClientSize.Width, lv.Top + lvh + 8 + tip.Height + 8 + 30 + 20);
                btnTop = dlg.ClientSize.Height - 40;
                ok.Location = new Point(dlg.ClientSize.Width - 14 - 90 - 10 - 90, btnTop);
                cancel.Location = new Point(dlg.ClientSize.Width - 14 - 90, btnTop);
                tip.Location = new Point(14, btnTop - 8 - tip.Height);
                lvh = tip.Top - 8 - lv.Top;
            }
            lv.Size = new Size(dlg.ClientSize.Width - 28, lvh);

            // 同样限制高度不超过屏幕可用高度（低分辨率下窗口也能完整显示）
            try {
                // Height is capped at working-area height − 80 (never below 380) and width at
                // working-area width − 60. Because this runs after layout, the anchors move the
                // controls to the new size.
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                int maxH = wa.Height - 80;
                if (maxH < 380) maxH = 380;
                if (dlg.ClientSize.Height > maxH) dlg.ClientSize = new Size(dlg.ClientSize.Width, maxH);
                int maxW = wa.Width - 60;
                if (dlg.ClientSize.Width > maxW) dlg.ClientSize = new Size(maxW, dlg.ClientSize.Height);
            } catch { }
            return dlg;
        }

        void btnRuntime_Click(object sender, EventArgs e) {
            if (busy) return;
            // With no community version selected, the runtime named here is checked. Otherwise the
            // version's Note is passed to Core.CheckRuntime. A null result means nothing is
            // missing.
            string note = selectedVersion == null ? ".NET 10 桌面运行时" : selectedVersion.Note;
            string missing = Core.CheckRuntime(note);
            if (missing == null) {
                MessageBox.Show(this, "你的电脑已经装好了，不需要再装运行库。\r\n\r\n（程序自动检查过 " + note + "）",
                    "检查结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, "检测到电脑里缺少【" + missing + "】。\r\n\r\n"
                + "PCL 最新版需要它才能打开（大约 60 MB，从微软官方地址下载安装，装时会弹出系统授权窗口，点“是”即可）。\r\n\r\n现在安装吗？"
                , "安装运行库", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            SetBusy(true);
            new Thread(delegate() {
                try {
                    string msg;
                    try {
                        // Progress goes through SetStatus, which marshals to the UI thread. A
                        // failure is shown with BeginInvoke, so the finally block runs without
                        // waiting for the box to close.
                        Core.InstallRuntime(missing, delegate(int p, string d) { SetStatus(p, d); }, out msg);
                        Log(msg);
                        SetStatus(100, msg);
                    } catch (Exception ex) {
                        Log("运行库安装失败：" + ex.Message);
                        BeginInvoke((MethodInvoker)delegate { MessageBox.Show(this, "运行库安装失败：" + ex.Message + "\r\n\r\n可以自己打开 https://dotnet.microsoft.com/download/dotnet 下载安装。",
                            "失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); });
                    }
                } finally {
                    SetBusy(false);
                }
            }) { IsBackground = true }.Start();
        }

        void btnUninstall_Click(object sender, EventArgs e) {
            if (busy) return;
            string dir = txtDir.Text.Trim();

            CheckBox cbPcl, cbData; RadioButton rbKeep, rbAll;
            Form dlg = CreateUninstallDialog(dir, out cbPcl, out cbData, out rbKeep, out rbAll);
            if (dlg.ShowDialog(this) != DialogResult.OK) { dlg.Dispose(); return; }
            // The checkbox states are copied before Dispose. cbRecycle and cbSelf are the field
            // copies that CreateUninstallDialog has just replaced.
            bool doPcl = cbPcl.Checked, doData = cbData.Checked, deleteAll = rbAll.Checked;
            bool recycle = cbRecycle.Checked, doSelf = cbSelf.Checked;
            dlg.Dispose();

            // Steps 1, 2 and 3 can be combined freely. Only the case where none is chosen stops
            // here.
            if (!doPcl && !doData && !doSelf) {
                MessageBox.Show(this, "你一个选项都没勾选。\r\n\r\n1 号 = 删除 PCL 启动器"
                    + "\r\n2 号 = 删除日志和记录" + "\r\n3 号 = 删除本程序自己", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A protected target is refused before any other check or any deletion, and only when
            // step 1 is ticked.
            if (doPcl && Core.IsProtectedUninstallTarget(dir)) {
                MessageBox.Show(this, "这个文件夹不能动：" + dir + "\r\n\r\n它是盘符根目录或者系统重要目录（Windows / Program Files / 用户目录 / 桌面 / 文档 / 下载），"
                    + "\r\n删掉会把整台电脑里的东西一起删掉，所以先拦下来。\r\n\r\n请把上面的“安装位置”改成你真正装 PCL 的那个文件夹（例如 D:\\PCL）再试。", "为了安全，已拦下", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A missing folder only drops step 1, and steps 2 and 3 still run.
            if (doPcl && !Directory.Exists(dir)) {
                MessageBox.Show(this, "安装文件夹不存在，跳过删除 PCL：" + dir, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                doPcl = false;
            }
            if (doPcl) {
                // 删整个文件夹（含游戏）：不能是本程序所在的文件夹，而且必须输入“删除”两个字确认，防止一路点掉
                if (deleteAll) {
                    string self = Path.GetDirectoryName(Application.ExecutablePath);
                    // Both paths are made full, then compared without case and without a trailing
                    // backslash. For example, "D:\PCL\" and "d:\pcl" count as the same folder.
                    if (self != null && string.Equals(Path.GetFullPath(dir).TrimEnd('\\'), Path.GetFullPath(self).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) {
                        MessageBox.Show(this, "这个文件夹是本程序自己所在的文件夹，不能删（会把自己删掉）。\r\n请先把 PCL一键安装助手.exe 挪到别的地方再操作。",
                            "不允许删除", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Deleting the whole folder needs the typed word. Keep-games mode asks with
                    // the file list below instead.
                    if (!AskDeleteConfirm(dir, recycle)) return;
                }
            }

            // 只删启动器时，先列出将要删除的启动器文件，让用户确认
            if (doPcl && !deleteAll) {
                // The list shows at most 12 names. Fifteen files give 12 lines plus "3 more". An
                // empty list skips the prompt, but UninstallLauncher still runs.
                List<string> launcherFiles = Core.ListLauncherFiles(dir);
                if (launcherFiles.Count > 0) {
                    string list = "";
                    for (int i = 0; i < launcherFiles.Count && i < 12; i++) list += "\r\n  " + launcherFiles[i];
                    if (launcherFiles.Count > 12) list += "\r\n  ...（还有 " + (launcherFiles.Count - 12) + " 个）";
                    if (MessageBox.Show(this, "将删掉这 " + launcherFiles.Count + " 个启动器文件：" + list
                        + "\r\n\r\n" + (recycle ? "（会放进回收站，可以恢复）" : "（直接永久删除）")
                        + "\r\n\r\n游戏和存档不动。确定吗？", "确认删除清单", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                }
            }

            StringBuilder summary = new StringBuilder();
            // Step 1 runs before step 2. The text Core returns for each step builds the summary
            // used in the log and in the final message.
            if (doPcl) summary.Append(Core.UninstallLauncher(dir, deleteAll, recycle));
            if (doData) summary.Append(Core.UninstallOwnData(true, true));
            string tail = summary.ToString();
            Log("卸载：" + tail.Replace("\r\n", " "));

            if (doSelf) {
                // 要删除自己：确认框 + 在后台任务里删（程序自己关闭，任务会继续跑）
                List<string> list = new List<string>();
                try { list.Add(Application.ExecutablePath); } catch { }
                try {
                    string cfg = Core.ConfigPath(); if (File.Exists(cfg)) list.Add(cfg);
                } catch { }
                try {
                    string lp = Core.LogPath();
                    string ld = Path.GetDirectoryName(lp);
                    if (Directory.Exists(ld)) list.Add(ld);
                } catch { }
                try {
                    string an = Core.AgreementPath();
                    string ad = Path.GetDirectoryName(an);
                    if (File.Exists(an)) list.Add(an);
                    if (Directory.Exists(ad)) list.Add(ad);
                } catch { }
                string shown = "";
                for (int i = 0; i < list.Count; i++) shown += "\r\n  " + list[i];
                if (!AskTypeConfirm("最后确认：删除本程序", (tail.Length > 0 ? tail + "\r\n" : "") +
                    "下面这些会被删除（尽量放进回收站，可以还原）：" + shown +
                    "\r\n\r\n删除后需要重新下载才能再用本程序。" +
                    "\r\n\r\n请输入“删除”两个字确认：", "删除"))
                {
                    // Steps 1 and 2 have already run at this point, so their result is still
                    // reported when only step 3 is declined.
                    if (tail.Length > 0) MessageBox.Show(this, tail + "\r\n\r\n（“3 号：删除本程序自己”已取消，本程序还在原来位置）",
                        "卸载结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string note;
                // The window closes whether or not the cleanup started. The box title is the only
                // thing that differs.
                bool started = Core.StartSelfCleanup(list, out note);
                Log(note);
                MessageBox.Show(this, (tail.Length > 0 ? tail + "\r\n\r\n" : "") + note + "\r\n\r\n（程序现在关闭）",
                    started ? "已安排删除" : "部分失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            } else {
                MessageBox.Show(this, tail.Length > 0 ? tail : "没有需要删除的内容。", "卸载完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // 可测试的确认框（顶部只读文本显示说明，下面是输入框，由调用方核对输入的文字）
        // 说明用只读多行 TextBox，很长时可以在自己的滚动区里滚动
        internal Form CreateTypeConfirmDialog(string title, string text, out TextBox input) {
            // The dialog is sized to the text, and very long text scrolls inside the read-only
            // box. Example: a working height of 1040 gives screenTop 960 and availHeight 960 − 112
            // = 848.
            Form dlg = NewForm();
            dlg.Text = title;
            dlg.Font = this.Font;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            int w = 560;
            dlg.ClientSize = new Size(w, 280);
            int screenTop = 560;
            try {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                screenTop = wa.Height - 80; if (screenTop < 300) screenTop = 300;
            } catch { }
            int fixedHeights = 112;   // 说明文本以外的固定高度（边距 + 输入框 + 按钮）
            int availHeight = screenTop - fixedHeights; if (availHeight < 90) availHeight = 90;
            int desiredTaHeight = 120;
            try {
                // The text is measured at the box width, 560 − 32 = 528, with word wrap, plus 8.
                // The result is then kept between 60 and availHeight.
                Size simple = TextRenderer.MeasureText(text, this.Font, new Size(w - 32, int.MaxValue),
                    TextFormatFlags.WordBreak);
                desiredTaHeight = simple.Height + 8;
            } catch { }
            if (desiredTaHeight < 60) desiredTaHeight = 60;
            if (desiredTaHeight > availHeight) desiredTaHeight = availHeight;
            TextBox ta = new TextBox();
            ta.Multiline = true; ta.ReadOnly = true; ta.TabStop = false;
            ta.ScrollBars = ScrollBars.Vertical;
            ta.BorderStyle = BorderStyle.None;
            ta.BackColor = SystemColors.Control;
            ta.Font = this.Font;
            ta.Location = new Point(16, 14);
            ta.Size = new Size(w - 32, desiredTaHeight);
            ta.Text = text;
            dlg.Controls.Add(ta);
            TextBox t = new TextBox();
            t.Font = this.Font;
            t.Location = new Point(16, ta.Bottom + 10);
            t.Size = new Size(w - 32, 26);
            dlg.Controls.Add(t);
            input = t;
            // The final height adds fixed gaps below the text. A 120-pixel text box ending at 134
            // plus a 26-pixel input gives 134 + 10 + 26 + 14 + 32 + 14 = 230, and the buttons sit
            // at y = 184.
            dlg.ClientSize = new Size(w, ta.Bottom + 10 + t.Height + 14 + 32 + 14);
            int btnY = dlg.ClientSize.Height - 14 - 32;
            Button ok = new Button();
            ok.Text = "确定删除"; ok.Size = new Size(110, 32);
            ok.Location = new Point(w - 16 - 100 - 10 - 110, btnY);
            ok.DialogResult = DialogResult.OK;
            dlg.Controls.Add(ok); dlg.AcceptButton = ok;
            Button cancel = new Button();
            cancel.Text = "取消"; cancel.Size = new Size(100, 32);
            cancel.Location = new Point(w - 16 - 100, btnY);
            cancel.DialogResult = DialogResult.Cancel;
            dlg.Controls.Add(cancel); dlg.CancelButton = cancel;
            // Focus starts in the input box, so the user can type the word straight away.
            dlg.ActiveControl = t;
            return dlg;
        }

        // 最终确认：整个文件夹（含游戏存档）删除前必须输入“删除”两个字才算
        bool AskDeleteConfirm(string dir, bool toBin) {
            // Builds the same text as CreateDeleteConfirmDialog and shows it through
            // AskTypeConfirm, so the word check is the same.
            return AskTypeConfirm("最后确认", "要删掉整个文件夹（包括游戏本体和存档）：\r\n" + dir +
                ("\r\n\r\n" + (toBin ? "会先进回收站，可以恢复。" : "⚠ 不会进回收站，删了就找不回来。")) +
                "\r\n\r\n请在下面输入“删除”两个字，然后点确定：", "删除");
        }

        // 输入指定文字才点确定
        bool AskTypeConfirm(string title, string text, string word) {
            TextBox t; Form dlg = CreateTypeConfirmDialog(title, text, out t);
            bool ok = dlg.ShowDialog(this) == DialogResult.OK;
            string typed = t.Text.Trim();
            dlg.Dispose();
            if (!ok) return false;
            // After trimming, the input must equal word exactly, or be DELETE in any case. "
            // delete " passes and "Delete it" fails. Cancel returns false without showing a
            // message.
            if (typed != word && typed.ToUpperInvariant() != "DELETE") {
                MessageBox.Show(this, "你输入的是“" + typed + "”，不是“" + word + "”，已取消操作。",
                    "已取消", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        // 构造删除整个文件夹的确认框
        internal Form CreateDeleteConfirmDialog(string dir, bool toBin, out TextBox input) {
            // Builds the whole-folder confirmation without showing it. AskDeleteConfirm shows the
            // same text.
            return CreateTypeConfirmDialog("最后确认",
                "要删掉整个文件夹（包括游戏本体和存档）：\r\n" + dir +
                ("\r\n\r\n" + (toBin ? "会先进回收站，可以恢复。" : "⚠ 不会进回收站，删了就找不回来。")) +
                "\r\n\r\n请在下面输入“删除”两个字，然后点确定：", out input);
        }

        // 所有弹窗统一按 DPI 缩放
        static Form NewForm() {
            // Every dialog here starts from this, so they all scale from the same 96-DPI base as
            // the main window.
            Form dlg = new Form();
            dlg.AutoScaleMode = AutoScaleMode.Dpi;
            dlg.AutoScaleDimensions = new SizeF(96f, 96f);
            return dlg;
        }

        // 可测试的卸载弹窗（3 组选项 + 回收站 + 删除清单）
        internal Form CreateUninstallDialog(string dir,
            out CheckBox cbPcl, out CheckBox cbData, out RadioButton rbKeep, out RadioButton rbAll) {
            // cbRecycle / cbSelf 是字段（其它方法也要读）
            this.cbRecycle = new CheckBox();
            this.cbSelf = new CheckBox();
            Form dlg = NewForm();
            dlg.Text = "一键卸载";
            dlg.ClientSize = new Size(620, 430);
            dlg.Font = this.Font;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.MaximizeBox = false; dlg.MinimizeBox = false;

            Label t = new Label();
            t.Location = new Point(16, 12); t.AutoSize = true; t.MaximumSize = new Size(566, 0);
            t.Text = "要删除哪些内容？1 / 2 / 3 可以任意组合（默认只删启动器和日志，游戏与存档一律不动）：";
            dlg.Controls.Add(t);

            cbPcl = new CheckBox(); cbPcl.Text = "1 号：删除 PCL 启动器（含桌面快捷方式）"; cbPcl.Checked = true;
            cbPcl.Location = new Point(20, t.Bottom + 10); cbPcl.AutoSize = true; dlg.Controls.Add(cbPcl);
            rbKeep = new RadioButton(); rbKeep.Text = "只删启动器，游戏本体和存档保留（推荐）"; rbKeep.Checked = true;
            rbKeep.Location = new Point(44, cbPcl.Bottom + 4); rbKeep.AutoSize = true; dlg.Controls.Add(rbKeep);
            rbAll = new RadioButton(); rbAll.Text = "连游戏和存档一起删（整个文件夹，不可恢复）";
            rbAll.Location = new Point(44, rbKeep.Bottom + 2); rbAll.AutoSize = true; rbAll.ForeColor = Color.Firebrick; dlg.Controls.Add(rbAll);

            cbData = new CheckBox(); cbData.Text = "2 号：删除日志和记录（本程序产生的）"; cbData.Checked = true;
            cbData.Location = new Point(20, rbAll.Bottom + 14); cbData.AutoSize = true; dlg.Controls.Add(cbData);
            Label l3 = new Label();
            l3.Location = new Point(44, cbData.Bottom + 2); l3.AutoSize = true; l3.MaximumSize = new Size(dlg.ClientSize.Width - 80, 0);
            l3.ForeColor = Color.FromArgb(90, 90, 90);
            l3.Text = "包含：安装日志、下载临时文件（系统临时目录 PCL-Setup）、\r\n用户协议同意记录（删除后下次打开会重新弹协议）。\r\n程序不写注册表、不加开机启动项。";
            dlg.Controls.Add(l3);

            cbRecycle.Text = "删掉的文件放进回收站（可以恢复，推荐）"; cbRecycle.Checked = true;
            cbRecycle.Location = new Point(20, l3.Bottom + 10); cbRecycle.AutoSize = true; dlg.Controls.Add(cbRecycle);
            // 勾了 1 号会删哪些启动器文件，先列出来给用户看
            List<string> willDelete = Core.ListLauncherFiles(dir);
            // The Name gives this label a key that can be looked up in the dialog's Controls by
            // name.
            Label info = new Label();
            info.Location = new Point(20, cbRecycle.Bottom + 8);
            info.AutoSize = true; info.MaximumSize = new Size(570, 0);
            info.ForeColor = Color.FromArgb(90, 90, 90);
            info.Name = "listInfo";
            info.Text = "勾选 1 号时，会删掉 " + willDelete.Count + " 个启动器文件"
                      + (willDelete.Count > 0 ? "（例如：" + Path.GetFileName(willDelete[0]) + "）" : "（当前没找到启动器文件）");
            dlg.Controls.Add(info);
            Button btnList = new Button();
            btnList.Text = "查看清单"; btnList.Size = new Size(90, 26);
            btnList.Location = new Point(20, info.Bottom + 4);
            // Shows the list captured when the dialog was built. Changes in the folder afterwards
            // are not reflected.
            btnList.Click += delegate {
                if (willDelete.Count == 0) { MessageBox.Show(dlg, "没有找到要删除的启动器文件。", "清单", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                MessageBox.Show(dlg, "会被删掉的启动器文件（共 " + willDelete.Count + " 个）：\r\n\r\n"
                    + string.Join("\r\n", willDelete.ToArray()), "删除清单", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            dlg.Controls.Add(btnList);

            // 删除自己：在后台任务里删 exe 和残留，程序自己关闭
            cbSelf.Text = "3 号：删除本程序自己（PCL一键安装助手.exe）和全部残留";
            // Off by default, so deleting the program itself always needs an explicit tick plus
            // the typed confirmation later.
            cbSelf.Checked = false;
            cbSelf.Location = new Point(20, btnList.Bottom + 12); cbSelf.AutoSize = true;
            cbSelf.ForeColor = Color.Firebrick;
            dlg.Controls.Add(cbSelf);
            Label l4 = new Label();
            l4.Location = new Point(44, cbSelf.Bottom + 2); l4.AutoSize = true;
            l4.MaximumSize = new Size(540, 0);
            l4.ForeColor = Color.FromArgb(90, 90, 90);
            l4.Text = "包含：程序 exe 本身、旁边的 .ini 配置、安装日志、下载临时文件、用户协议同意记录。\r\n"
                    + "勾选后点“执行删除”，程序会先做完上面勾选的事，再在后台把自己删干净（尽量进回收站）。\r\n"
                    + "删掉以后要重新下载才能再用。";
            dlg.Controls.Add(l4);
            Label path = new Label();
            path.Location = new Point(20, l4.Bottom + 8); path.AutoSize = true;
            path.MaximumSize = new Size(560, 0);
            path.Text = "PCL 安装位置：" + dir;
            dlg.Controls.Add(path);

            Button ok = new Button();
            ok.Text = "执行删除"; ok.Size = new Size(120, 32);
            // Starts at 430 − 44 = 386 and is moved again below after the height is final.
            int btnY = dlg.ClientSize.Height - 44;
            ok.Location = new Point(dlg.ClientSize.Width - 16 - 120 - 10 - 100, btnY);
            ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ok.DialogResult = DialogResult.OK;
            dlg.Controls.Add(ok); dlg.AcceptButton = ok;
            Button cancel = new Button();
            cancel.Text = "取消"; cancel.Size = new Size(100, 32);
            cancel.Location = new Point(dlg.ClientSize.Width - 16 - 100, btnY);
            cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancel.DialogResult = DialogResult.Cancel;
            dlg.Controls.Add(cancel); dlg.CancelButton = cancel;
            // 内容较多时把窗口撑高，但不超过屏幕可用高度
            int want = path.Bottom + 60;
            int maxH = 240;
            try { maxH = Screen.PrimaryScreen.WorkingArea.Height - 80; } catch { }
            if (want > maxH) want = maxH;
            if (dlg.ClientSize.Height < want) dlg.ClientSize = new Size(dlg.ClientSize.Width, want);
            ok.Top = dlg.ClientSize.Height - 44;
            cancel.Top = dlg.ClientSize.Height - 44;
            return dlg;
        }

        void btnOpen_Click(object sender, EventArgs e) {
            string dir = txtDir.Text.Trim();
            // The folder is quoted so paths containing spaces reach Explorer as one argument.
            if (Directory.Exists(dir)) Process.Start("explorer.exe", "\"" + dir + "\"");
        }

        /// <summary>
        /// Leftovers are cleaned on the UI thread before the first check starts. The automatic
        /// check passes manual = false, so it stays silent unless a newer version exists.
        /// </summary>
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // 清理上次更新留下的残留文件
            Core.CleanupUpdateLeftovers();
            new Thread(delegate() { CheckUpdateCore(false); }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Always runs on a background thread, and every message box goes through Invoke. The
        /// ApplyUpdate download also runs on this thread.
        /// </summary>
        void CheckUpdateCore(bool manual) {
            string err;
            Core.UpdateInfo u = null;
            try { u = Core.FetchUpdate(out err); } catch (Exception ex) { err = Core.Short(ex.Message); }
            // A failed fetch, whether it returns null or throws, is reported only for a manual
            // check.
            if (u == null) {
                if (manual) Invoke((MethodInvoker)delegate {
                    MessageBox.Show(this, "检查更新失败：" + err + "\r\n\r\n可以手动打开下载页看看：\r\n" + Core.UpdateSiteUrl(),
                        "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                });
                return;
            }
            if (!Core.IsNewer(u.Version)) {
                if (manual) Invoke((MethodInvoker)delegate {
                    MessageBox.Show(this, "已经是最新版了（当前 v2.12）。", "检查更新",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
                return;
            }
            // 用户选择“以后跳过这一版”后，自动检查就不再弹窗
            if (!manual && Core.GetConfig("SkippedUpdate", "") == u.Version) return;
            // Falls back to the raw Version string when no display text is given.
            string verText = u.VersionText.Length > 0 ? u.VersionText : u.Version;
            int ch = (int)Invoke((Func<int>)delegate {
                string title = "发现新版本 " + verText;
                string msg = "当前版本：v2.12"
                    + "\r\n最新版本：" + verText + "\r\n"
                    + (u.Notes.Length > 0 ? "\r\n更新内容：\r\n" + u.Notes + "\r\n" : "")
                    + "\r\n更新方式：下载新版本 → 自动校验 SHA-256 → 替换程序并重新启动。"
                    + "\r\n（游戏和存档不受影响；更新失败也不影响当前版本继续使用）";
                return AskChoice(title, msg, new string[] { "立即更新", "以后再说", "打开下载页看看" });
            });
            // Answer 1 stores the skipped version, and answer 2 only opens the page. Closing the
            // dialog (-1) does neither. Answer 0 falls through to the download below.
            if (ch < 0) return;
            if (ch == 1) { Core.SetConfig("SkippedUpdate", u.Version); Log("已跳过 " + verText + " 的更新提示（下次新版还会提醒）。"); return; }
            if (ch == 2) {
                try { Process.Start(Core.UpdateSiteUrl()); } catch (Exception ex) { Log("打开下载页失败：" + Core.Short(ex.Message)); }
                return;
            }
            Log("开始下载 " + verText + " ...");
            string resultMsg; string newFile;
            // Progress goes to SetStatus. ok and newFile decide which of the two result boxes
            // appears.
            bool ok = Core.ApplyUpdate(u, delegate(int p, string d) { SetStatus(p, d); }, out resultMsg, out newFile);
            Log(resultMsg);
            Invoke((MethodInvoker)delegate {
                if (!ok) {
                    MessageBox.Show(this, resultMsg, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                DialogResult dr = MessageBox.Show(this, resultMsg + "\r\n\r\n要打开它所在的文件夹吗？", "更新完成",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (dr != DialogResult.Yes) return;
                // /select opens Explorer with the new file highlighted. The quotes keep a path
                // containing spaces as one argument.
                try { Process.Start("explorer.exe", "/select,\"" + newFile + "\""); } catch (Exception ex) {
                    MessageBox.Show(this, "打开文件夹失败，你可以自己去找这个文件：" + newFile + "\r\n\r\n" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
        }

        /// <summary>
        /// The package is chosen and the folder is prepared on the UI thread. The hash, unpacking
        /// and AfterInstall run on a worker thread.
        /// </summary>
        void btnLocal_Click(object sender, EventArgs e) {
            if (busy) return;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "选择你下载好的 PCL 压缩包（或 PCL.exe 本体）";
            dlg.Filter = "PCL 压缩包 (*.zip;*.rar;*.7z)|*.zip;*.rar;*.7z|PCL 程序 (*.exe)|*.exe|所有文件 (*.*)|*.*";
            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            string dir = txtDir.Text.Trim();
            if (dir.Length == 0) { MessageBox.Show(this, "请先选择安装位置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try { Directory.CreateDirectory(dir); } catch (Exception ex) { MessageBox.Show(this, "这个文件夹不能用：" + ex.Message + "\r\n请换一个位置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            string file = dlg.FileName;
            // The file is accepted when Core.IsZipFile returns true, or when its name ends in
            // .exe, .rar or .7z, ignoring case.
            if (!Core.IsZipFile(file) && !file.ToLowerInvariant().EndsWith(".exe") && !file.ToLowerInvariant().EndsWith(".rar") && !file.ToLowerInvariant().EndsWith(".7z")) {
                MessageBox.Show(this, "这个文件看起来既不是压缩包也不是 exe，先确认一下吧。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetBusy(true);
            // The bar is reset here on the UI thread, before the worker's first SetStatus(−1, …),
            // which leaves the bar unchanged.
            bar.Value = 0;
            new Thread(delegate() {
                try {
                    SetStatus(-1, "正在安装到：" + dir);
                    Log("使用本地文件安装：" + file);
                    // Only logged for the user to check by hand. No expected value is compared on
                    // this path.
                    Log("文件 SHA-256：" + Core.Sha256File(file));
                    string exe = Core.InstallPackage(file, dir, delegate(int p, string d) { SetStatus(p, d); });
                    lastSource = "本地文件（你自己提供的）"; lastVersionTag = Path.GetFileName(file); lastExe = exe;
                    Log("安装完成，主程序：" + exe);
                    AfterInstall(exe);
                } catch (Exception ex) {
                    Log("失败：" + ex.Message);
                    SetStatus(0, "安装失败。");
                    ShowFail(ex.Message);
                } finally {
                    SetBusy(false);
                }
            }) { IsBackground = true }.Start();
        }

        void btnDownloadOnly_Click(object sender, EventArgs e) {
            if (busy) return;
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.Description = "选择一个文件夹，用来保存下载好的 PCL 安装包";
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            string saveDir = dlg.SelectedPath;
            SetBusy(true);
            // Cleared again here so a stale cancel cannot stop this new download.
            Core.CancelRequested = false;
            bar.Value = 0;
            new Thread(delegate() {
                try {
                    string sc, errMsg;
                    // Without a selection, the default pick is used and its error text is ignored.
                    PickItem pick = selectedPick ?? Core.GetDefaultPick(out errMsg);
                    string saved = null;
                    if (pick.Official) {
                        SetStatus(0, "正在获取官方下载地址...");
                        List<PickItem> files = Core.GetOfficialFiles(out sc, out errMsg);
                        var zips = new List<PickItem>(); for (int zi = 0; zi < files.Count; zi++) if (files[zi].Tag.ToLowerInvariant().EndsWith(".zip")) zips.Add(files[zi]);
                        if (zips.Count == 0) throw new Exception(errMsg.Length > 0 ? errMsg : "官方网盘里没有找到安装包");
                        PickItem fpick = null;
                        // Matches on Fid or Tag. When neither matches, the first .zip in list
                        // order is used.
                        for (int zi = 0; zi < zips.Count; zi++) if (zips[zi].Fid == pick.Fid || zips[zi].Tag == pick.Tag) { fpick = zips[zi]; break; }
                        if (fpick == null) fpick = zips[0];
                        string url = Core.GetOfficialDownloadUrl(sc, fpick.Fid);
                        string file = Core.TempFile(".zip");
                        SetStatus(0, "正在从官方网盘下载...");
                        Core.DownloadOfficial(url, file, delegate(int p, string d) { SetStatus(p, d); });
                        Log("官方网盘分享者：" + (Core.OfficialShareAuthor.Length > 0 ? Core.OfficialShareAuthor : "未知"));
                        string key = Core.VersionKeyFromFileName(fpick.Tag);
                        // A file name with no built-in hash gives null. VerifyDownloaded then
                        // reports "unknown", logs the hash and lets the download through.
                        string expect = Core.OfficialZipSha.ContainsKey(key) ? Core.OfficialZipSha[key] : null;
                        if (!VerifyDownloaded(file, expect, "官方安装包"))
                            throw new Exception("已取消（哈希校验未通过）");
                        // Saved under the listed file name, and an existing file of that name is
                        // overwritten.
                        saved = Path.Combine(saveDir, fpick.Tag);
                        File.Copy(file, saved, true);
                    } else {
                        VersionInfo ver = selectedVersion;
                        // Carries the pick's asset URL and digest, so the hash check below has the
                        // release value.
                        if (ver == null && pick.VersionTag.Length > 0) { ver = new VersionInfo(); ver.Tag = pick.VersionTag; ver.Note = pick.Note; ver.AssetUrl = pick.AssetUrl; ver.AssetDigest = pick.AssetDigest; }
                        if (ver == null) ver = Core.GetLatestVersion(out errMsg);
                        var urls = Core.GetAssetCandidates(ver.Tag, Core.IsArm64(), ver.AssetUrl);
                        string file = Core.TempFile(".exe");
                        string used;
                        bool mirrored = false;
                        try {
                            used = TryDownload(urls, file, "正在直连 GitHub 下载");
                        } catch (Exception ex) {
                            Log("直连失败：" + Core.Short(ex.Message));
                            if (!AskUseProxy(Core.Short(ex.Message)))
                                throw new Exception("直连下载失败，且没有使用加速镜像：" + ex.Message);
                            var mirroredUrls = new List<string>();
                            var proxies = Core.ProxyList();
                            // Every mirror is tried for the first address before the second
                            // address. For example, 2 addresses × 3 mirrors = 6 attempts.
                            for (int bi = 0; bi < urls.Count; bi++)
                                for (int pi = 0; pi < proxies.Count; pi++)
                                    mirroredUrls.Add(proxies[pi] + urls[bi]);
                            used = TryDownload(mirroredUrls, file, "正在用加速镜像下载");
                            mirrored = true;
                        }
                        if (!Core.MirrorAllowed(mirrored, ver.AssetDigest))
                            throw new Exception("为安全起见已停止：这次走的是第三方镜像，而这个版本没有可自动比对的官方哈希。");
                        if (!VerifyDownloaded(file, ver.AssetDigest, "社区版安装包"))
                            throw new Exception("已取消（哈希校验未通过）");
                        // Takes the file name from the address that worked. If that name is empty
                        // or not an .exe, it builds one from the version tag.
                        string fn = Path.GetFileName(new Uri(used).AbsolutePath);
                        if (fn.Length == 0 || !fn.ToLowerInvariant().EndsWith(".exe")) fn = "PCL2_CE_" + ver.Tag + ".exe";
                        saved = Path.Combine(saveDir, fn);
                        File.Copy(file, saved, true);
                    }
                    Log("已下载（未安装）：" + saved);
                    Log("文件 SHA-256：" + Core.Sha256File(saved));
                    SetStatus(100, "已下载到：" + saved);
                    BeginInvoke((MethodInvoker)delegate {
                        bar.Value = 100;
                        if (MessageBox.Show(this, "已下载并校验完成，文件在：\r\n" + saved + "\r\n\r\nSHA-256：\r\n" + Core.Sha256File(saved)
                            + "\r\n\r\n（本次没有安装任何东西）\r\n\r\n要打开所在文件夹吗？", "只下载完成",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                            try { Process.Start("explorer.exe", "/select,\"" + saved + "\""); } catch { }
                        }
                    });
                } catch (Exception ex) {
                    Log("只下载失败：" + ex.Message);
                    SetStatus(0, "下载失败。");
                    ShowFail(ex.Message);
                } finally { SetBusy(false); }
            }) { IsBackground = true }.Start();
        }

        // 导出诊断报告：系统信息/运行库/代理/哈希/日志，帮小白自己发给群友排查问题
        void btnDiagExport_Click(object sender, EventArgs e) {
            // Runs on the UI thread with no busy check. Any failure, including in the file write,
            // ends in the "export failed" box.
            try {
                SaveFileDialog d = new SaveFileDialog();
                d.FileName = "PCL一键安装助手-诊断报告-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".txt";
                d.Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                if (d.ShowDialog(this) != DialogResult.OK) return;
                File.WriteAllText(d.FileName, Core.BuildDiagnostics(), Encoding.UTF8);
                Log("已导出诊断报告：" + d.FileName);
                if (MessageBox.Show(this, "诊断报告已保存到：\r\n" + d.FileName
                    + "\r\n\r\n（里面有系统版本、运行库、代理设置、程序哈希和最近日志，方便排查问题）\r\n\r\n要现在打开所在文件夹吗？",
                    "导出成功", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start("explorer.exe", "/select,\"" + d.FileName + "\"");
            } catch (Exception ex) {
                MessageBox.Show(this, "导出失败：" + ex.Message, "失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void btnSite_Click(object sender, EventArgs e) {
            try { Process.Start("https://meloong.com/pcl"); } catch (Exception ex) { MessageBox.Show(this, "打开网页失败：" + ex.Message); }
        }

        void btnInstall_Click(object sender, EventArgs e) {
            if (busy) return;
            string dir = txtDir.Text.Trim();
            if (dir.Length == 0) { MessageBox.Show(this, "请先选择安装位置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try { Directory.CreateDirectory(dir); } catch (Exception ex) { MessageBox.Show(this, "这个文件夹不能用：" + ex.Message + "\r\n请换一个位置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            // 目标盘空间小就提醒（装 PCL + 以后装游戏都需要空间）；路径太长（>150 字符）会弹确认
            try {
                string root = Path.GetFullPath(dir);
                string drv = Path.GetPathRoot(root);
                if (drv != null && drv.Length > 0) {
                    DriveInfo di = new DriveInfo(drv);
                    // 2 × 1024³ = 2,147,483,648 bytes. For example, 1.5 GB free triggers the
                    // warning. It is shown only when the drive is ready and reports more than 0
                    // free bytes.
                    if (di.IsReady && di.AvailableFreeSpace > 0 && di.AvailableFreeSpace < 2L * 1024 * 1024 * 1024) {
                        if (MessageBox.Show(this, "这个磁盘可用空间不到 2 GB（以后装游戏会需要空间）。\r\n\r\n要继续吗？",
                            "磁盘空间不足", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    }
                }
                // Counts characters of the full path. 151 or more asks the user to confirm.
                if (root.Length > 150) {
                    if (MessageBox.Show(this, "安装路径太长（" + root.Length + " 个字符），PCL 和部分游戏可能出问题。\r\n建议换成短一点的路径，比如 D:\\PCL。\r\n\r\n要继续吗？",
                        "路径太长", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                }
                // 这个位置已经装过 PCL：提醒是否要升级（覆盖启动器文件；游戏和存档保留）
                string existed = Core.FindLauncherExe(root);
                if (existed != null) {
                    if (MessageBox.Show(this, "这个文件夹里已经有 PCL 了：\r\n" + existed + "\r\n\r\n要覆盖安装（相当于升级启动器）吗？\r\n游戏、存档和启动器设置都会保留。",
                        "已经安装过", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                }
            } catch { }
            SetBusy(true);
            // The worker starts with a clear cancel flag and an empty bar.
            Core.CancelRequested = false;
            bar.Value = 0;
            new Thread(DoAutoInstall) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on a worker thread. Every exit, including a cancel and an exception, reaches the
        /// finally block that clears busy.
        /// </summary>
        void DoAutoInstall() {
            try {
                SetStatus(0, "正在获取版本信息...");
                PickItem pick = selectedPick;
                string err = "";
                if (pick == null) {
                    pick = Core.GetDefaultPick(out err);
                    if (err.Length > 0) Log(err);
                    // 默认拿到的不是官方原版（官方列表没取到）：让用户选下一步
                    while (!pick.Official) {
                        string choice = AskOfficialFail(err);
                        if (choice == "cancel") {
                            Log("已取消安装。可以点“去 PCL 官网下载”自己下载压缩包，再用按钮②安装。");
                            SetStatus(0, "已取消。");
                            return;
                        }
                        // This pick is the non-official default, so InstallCommunity can use its
                        // version data.
                        if (choice == "community") { InstallCommunity(pick); return; }
                        if (choice == "manual") {
                            string share = (string)Invoke((Func<string>)AskShareId);
                            // Going back with continue shows the choice dialog again with the same
                            // err and does not fetch again.
                            if (share.Length == 0) continue;      // 取消了填链接，回到选择框
                        }
                        SetStatus(0, "正在重试官方原版...");
                        pick = Core.GetDefaultPick(out err);
                    }
                }
                if (pick.Official) {
                    // Any exception from InstallOfficial lands here, including those thrown when
                    // the user declines a failed hash check, and the choice dialog is then shown
                    // again.
                    try { InstallOfficial(pick); }
                    catch (Exception ex) {
                        Log("官方原版下载失败：" + Core.Short(ex.Message));
                        string choice = AskOfficialFail(Core.Short(ex.Message));
                        // The retry runs only once. A second failure goes to the outer catch and
                        // ShowFail. "community" passes null, so InstallCommunity uses
                        // selectedVersion or the latest version.
                        if (choice == "retry") InstallOfficial(pick);
                        else if (choice == "community") InstallCommunity(null);
                        else { Log("已取消。可以点“去 PCL 官网下载”自己下载压缩包，再用按钮②安装。"); SetStatus(0, "已取消。"); }
                    }
                } else {
                    InstallCommunity(pick);
                }
            } catch (Exception ex) {
                Log("失败：" + ex.Message);
                SetStatus(0, "安装失败。");
                ShowFail(ex.Message);
            } finally {
                SetBusy(false);
            }
        }

        // 逐个下载，直到成功或全部试完；返回下载成功的那个地址
        string TryDownload(List<string> urls, string file, string label) {
            Exception last = null;
            for (int i = 0; i < urls.Count; i++) {
                // Cancel is checked only between addresses. A download already running is left to
                // Core.Download.
                if (Core.CancelRequested) throw new Exception("已取消下载");
                SetStatus(0, label + "（第 " + (i + 1) + "/" + urls.Count + " 个地址）...");
                try {
                    Core.Download(urls[i], file, delegate(int p, string d) { SetStatus(p, d); });
                    return urls[i];
                } catch (Exception ex) {
                    last = ex;
                    Log("这个地址不行（" + Core.Short(ex.Message) + "），换下一个...");
                    // 再用 curl 兜底试一次当前这个地址
                    if (Core.DownloadWithCurl(urls[i], file)) return urls[i];
                }
            }
            throw new Exception(last == null ? "所有下载地址都失败" : last.Message);
        }

        // 下载完成后算 SHA-256 并和期望值比对。期望值为空 → 未知；不一致 → 二次确认是否继续
        bool VerifyDownloaded(string path, string expectedSha, string what) {
            string actual, detail;
            // Core.VerifyHash reports "ok", "unknown" or another status. Only the other status
            // reaches the questions below.
            string status = Core.VerifyHash(path, expectedSha, out detail, out actual);
            if (status == "ok") {
                Log(what + " 校验通过：" + detail);
                return true;
            }
            if (status == "unknown") {
                Log(what + " SHA-256：" + actual);
                Log("说明：这一版没有内置官方哈希，无法自动比对，请自行和官方发布核对（可复制上面的 SHA-256 去搜索引擎/官方群核对）。");
                return true;
            }
            Log(what + " 校验失败：" + detail);
            int choice = (int)Invoke((Func<int>)delegate {
                string title = "哈希校验未通过（已停止安装）";
                // A leading "sha256:" is removed so both hashes appear in the same form.
                string msg = "下载到的文件哈希和官方公布的不一样！\r\n\r\n"
                    + "本地算出的： " + actual + "\r\n"
                    + "官方公布的： " + expectedSha.Replace("sha256:", "") + "\r\n\r\n"
                    + "可能原因：官方重新上传了文件、镜像被篡改、网络被中间人替换。\r\n"
                    + "程序默认停止安装，建议只从官网重新获取。";
                return AskChoice(title, msg, new string[] { "停止安装（推荐）", "我了解风险，仍要安装" });
            });
            // Going on needs both the second button and Yes in the follow-up box. Closing the
            // first dialog gives −1 and stops.
            if (choice != 1) return false;
            return AskUI("这是最后一次确认：\r\n\r\n你选择忽略哈希不一致继续安装。"
                + "如果文件真的被替换过，后果由你自己承担。\r\n\r\n确定继续安装吗？", "再确认一次", MessageBoxButtons.YesNo) == DialogResult.Yes;
        }

        // 直连失败时，是否允许换成第三方加速镜像下载
        // （ProxyMode 配置 "never"/"always" 时不弹框；其它情况弹框让用户自己选）
        bool AskUseProxy(string reason) {
            string mode = Core.ProxyMode();
            if (mode == "never") { Log("按设置（ProxyMode=never）不使用任何第三方镜像。"); return false; }
            if (mode == "always") { Log("按设置（ProxyMode=always）使用第三方镜像。"); return true; }
            // Asked on the UI thread through AskUI. Only Yes switches to the mirror list.
            return AskUI(
                "直连失败了：" + reason + "\r\n\r\n要不要改用第三方加速镜像下载？（默认列表："
                + string.Join("、", Core.ProxyList().ToArray()) + "）"
                + "\r\n\r\n注意：镜像是别人的服务器，能看到你下载的内容，也存在被替换的风险；"
                + "\r\n程序会在下载后用官方公布的 SHA-256 校验，不一致会提示你。"
                + "\r\n\r\n要用镜像吗？（以后可在 exe 同目录 PCL一键安装助手.ini 里设置 ProxyMode=never/always）"
                , "要用加速镜像吗", MessageBoxButtons.YesNo) == DialogResult.Yes;
        }

        // 下载并安装：PCL 作者官方网盘分享（直连，无需梯子，不需要装运行库）
        void InstallOfficial(PickItem pick) {
            Log("目标版本：" + pick.Tag + "（官方原版，作者官方网盘直连）");
            SetStatus(0, "正在获取官方下载地址...");
            string sc, errMsg;
            List<PickItem> files = Core.GetOfficialFiles(out sc, out errMsg);
            // An empty list throws Core's error text, or a fixed message when that text is empty.
            if (files.Count == 0) throw new Exception(errMsg.Length > 0 ? errMsg : "官方网盘里没有找到安装包");
            // 让用户选的版本如果不是最新 zip，就按文件名取到对应那个
            var zips = new List<PickItem>(); for (int zi = 0; zi < files.Count; zi++) if (files[zi].Tag.ToLowerInvariant().EndsWith(".zip")) zips.Add(files[zi]);
            if (zips.Count == 0) throw new Exception("官方网盘里没有找到安装包");
            PickItem fpick = null;
            for (int zi = 0; zi < zips.Count; zi++) if (zips[zi].Fid == pick.Fid || zips[zi].Tag == pick.Tag) { fpick = zips[zi]; break; }
            if (fpick == null) fpick = zips[0];
            // The size is shown in MB as Size / 1,048,576 with one decimal. For example,
            // 31,457,280 bytes shows as 30.0.
            Log("文件：" + fpick.Tag + "（" + (fpick.Size / 1048576.0).ToString("0.0") + " MB）");
            // Checked before downloading. Answering No installs the launcher without the
            // framework.
            if (!Core.IsNetFramework48Installed()) {
                DialogResult dr = AskUI(
                    "你的系统缺少 .NET Framework 4.8，PCL 可能打不开。\r\n\r\n要不要顺便下载安装？"
                    + "（来自同一个官方网盘，约 120 MB，装的时候不用管，等着就行）", "缺少 .NET Framework", MessageBoxButtons.YesNo);
                if (dr == DialogResult.Yes) {
                    string rmsg; Core.InstallRuntime(".NET Framework 4.8", delegate(int p, string d) { SetStatus(p, d); }, out rmsg);
                    Log(rmsg);
                }
            }
            string url = Core.GetOfficialDownloadUrl(sc, fpick.Fid);
            string file = Core.TempFile(".zip");
            SetStatus(0, "正在从官方网盘下载...");
            Core.DownloadOfficial(url, file, delegate(int p, string d) { SetStatus(p, d); });
            Log("下载完成：" + (new FileInfo(file).Length / 1048576.0).ToString("0.0") + " MB");
            Log("官方网盘分享者：" + (Core.OfficialShareAuthor.Length > 0 ? Core.OfficialShareAuthor : "未知"));
            string key = Core.VersionKeyFromFileName(fpick.Tag);
            // The key taken from the file name selects the built-in archive hash, and the same key
            // is used for the exe hash check further down.
            string expect = Core.OfficialZipSha.ContainsKey(key) ? Core.OfficialZipSha[key] : null;
            if (!VerifyDownloaded(file, expect, "官方安装包"))
                throw new Exception("已取消安装（哈希校验未通过）");
            SetStatus(-1, "正在安装到：" + txtDir.Text.Trim());
            // Installs to the folder text read at this moment, from a worker thread, so a change
            // made during the download is used.
            string exe = Core.InstallPackage(file, txtDir.Text.Trim(), delegate(int p, string d) { SetStatus(p, d); });
            // 有内置主程序哈希时再核对一次：与官方一致，说明没被动过
            if (Core.OfficialExeSha.ContainsKey(key))
                if (!VerifyDownloaded(exe, Core.OfficialExeSha[key], "官方主程序")) throw new Exception("已取消安装（主程序哈希校验未通过）");
            // Records the sharer in the summary only when Core found one.
            lastSource = "PCL 作者官方网盘分享"
                + (Core.OfficialShareAuthor.Length > 0 ? "（分享者：" + Core.OfficialShareAuthor + "）" : "");
            lastVersionTag = fpick.Tag; lastExe = exe;
            Log("安装完成，主程序：" + exe);
            AfterInstall(exe);
        }

        // 下载并安装：社区版 GitHub 官方仓库（需要 .NET 10 桌面运行时）
        // pick 为 null 且没选版本时 -> 用社区版最新版（官方原版失败后改用社区版时用）
        void InstallCommunity(PickItem pick) {
            string err;
            VersionInfo ver = selectedVersion;
            if (ver == null) {
                // A version built from the pick carries its download URL and digest, as in the
                // download-only path, so the download is checked against the release digest.
                if (pick != null && pick.VersionTag.Length > 0) { ver = new VersionInfo(); ver.Tag = pick.VersionTag; ver.Note = pick.Note; ver.AssetUrl = pick.AssetUrl; ver.AssetDigest = pick.AssetDigest; }
                else { ver = Core.GetLatestVersion(out err); if (err.Length > 0) Log("获取最新版本信息失败（" + err + "），使用内置地址。"); }
            }
            Log("目标版本：" + ver.Tag + "（社区版），" + ver.Note + "，" + (Core.IsArm64() ? "ARM64" : "x64") + " 系统");
            // A null result means the runtime is present. Otherwise the user may install it or
            // continue without it.
            string missing = Core.CheckRuntime(ver.Note);
            if (missing != null) {
                DialogResult dr = AskUI(
                    "你选择的版本需要【" + missing + "】，但你电脑上还没装。\r\n\r\n"
                    + "现在帮你自动下载安装吗？（微软官方地址，装的时候会弹出系统授权窗口，点“是”就行）\r\n\r\n"
                    + "选“否”会继续安装 PCL，但 PCL 可能打不开。想省事也可以换官方原版（不用装运行库）。"
                    , "缺少运行库", MessageBoxButtons.YesNo);
                if (dr == DialogResult.Yes) {
                    string rmsg;
                    Core.InstallRuntime(missing, delegate(int p, string d) { SetStatus(p, d); }, out rmsg);
                    Log(rmsg);
                } else {
                    Log("已跳过运行库安装。");
                }
            }
            var urls = Core.GetAssetCandidates(ver.Tag, Core.IsArm64(), ver.AssetUrl);   // 根据系统架构取下载地址候选
            string file = Core.TempFile(".exe");
            string used = null;
            bool mirrored = false;            // 是否走了第三方加速镜像下载
            try {
                used = TryDownload(urls, file, "正在直连 GitHub 下载");
            } catch (Exception ex) {
                Log("直连失败：" + Core.Short(ex.Message));
                // 问用户是否改用加速镜像（没有官方哈希时后面会拒绝安装，防止静默装恶意文件）
                if (!AskUseProxy(Core.Short(ex.Message)))
                    throw new Exception("直连下载失败，且没有使用加速镜像：" + ex.Message);
                var mirroredUrls = new List<string>();
                var proxies = Core.ProxyList();
                for (int k = 0; k < urls.Count; k++)
                    for (int p = 0; p < proxies.Count; p++)
                        mirroredUrls.Add(proxies[p] + urls[k]);
                Log("改用 " + proxies.Count + " 个加速镜像尝试下载（下载后会校验官方哈希）。");
                used = TryDownload(mirroredUrls, file, "正在用加速镜像下载");
                mirrored = true;
            }
            if (!Core.MirrorAllowed(mirrored, ver.AssetDigest)) {     // 镜像 + 无官方哈希：拒绝安装
                Log("这是从第三方镜像下载的，而且没有可自动比对的官方哈希，已停止安装。");
                throw new Exception("为安全起见已停止安装：这次是从第三方加速镜像下载的，而这个版本没有可自动比对的官方 SHA-256。\r\n建议：关掉梯子重试（走直连），或点“去官网下载”自己下载压缩包。");
            }
            if (!VerifyDownloaded(file, ver.AssetDigest, "社区版安装包"))
                throw new Exception("已取消安装（哈希校验未通过）");
            // Runs after verification. The returned path replaces file for the size log and for
            // the install.
            file = Core.NormalizeDownloadedName(file, used);
            Log("下载完成：" + Path.GetFileName(file) + "，" + (new FileInfo(file).Length / 1048576.0).ToString("0.0") + " MB");
            SetStatus(-1, "正在安装到：" + txtDir.Text.Trim());
            string finalExe = Core.InstallPackage(file, txtDir.Text.Trim(), delegate(int p, string d) { SetStatus(p, d); });
            // The source line records whether a mirror was used, so the summary shows it.
            lastSource = "PCL 社区版 GitHub 官方仓库" + (mirrored ? "（经第三方加速镜像，已校验哈希）" : "（直连）");
            lastVersionTag = "PCL 社区版 " + ver.Tag; lastExe = finalExe;
            Log("安装完成，主程序：" + finalExe);
            AfterInstall(finalExe);
        }

        /// <summary>
        /// Always called on a worker thread. Dialogs go through Invoke or BeginInvoke, and the
        /// summary uses lastSource and lastVersionTag set just before the call.
        /// </summary>
        void AfterInstall(string exe) {
            string dir = Path.GetDirectoryName(exe);
            // 记住安装位置，下次打开默认用这个目录
            try { if (!string.IsNullOrEmpty(dir)) Core.SetConfig("InstallDir", dir); } catch { }
            // 记录产品名/版本信息和真实可执行文件名
            string info = "";
            // A failure at any step, whether reading the version info, hashing or reading the
            // signature, skips the rest of this block, and info may stay empty.
            try {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(exe);
                info = "产品：" + fvi.ProductName + "，版本：" + fvi.FileVersion;
                if (!string.IsNullOrEmpty(fvi.LegalCopyright)) info += "，" + fvi.LegalCopyright;
                Log("已安装文件：" + Path.GetFileName(exe) + "（" + info + "）");
                // 安装文件哈希（和下载前 zip 校验是两回事，方便事后核对/留证）
                string exeSha = Core.Sha256File(exe);
                if (exeSha.Length > 0) Log("主程序 SHA-256：" + exeSha);
                Log("数字签名：" + Core.SignatureInfo(exe));
            } catch { }
            // 安装完成摘要（版本 / 来源 / 安装位置 / SHA-256 / 数字签名），方便用户留证或核对
            string summary = "";
            try {
                // The summary prints the signature text only when it starts with 有. Anything else
                // is replaced by the fixed "no signature" wording.
                string sha = Core.Sha256File(exe);
                summary = "版本：" + (lastVersionTag.Length > 0 ? lastVersionTag : Path.GetFileName(exe)) + "\r\n"
                    + "来源：" + (lastSource.Length > 0 ? lastSource : "未记录") + "\r\n"
                    + "文件：" + exe + "\r\n"
                    + "SHA-256：" + (sha.Length > 0 ? sha : "计算失败") + "\r\n"
                    + "数字签名：" + (Core.SignatureInfo(exe).StartsWith("有") ? Core.SignatureInfo(exe) : "无（PCL 官方版本身也没有签名）");
                Log("===== 安装摘要 =====");
                // Splitting on '\n' and trimming removes the '\r' from each "\r\n" pair, so each
                // log line is clean.
                string[] lines = summary.Split(new char[] { '\n' });
                for (int i = 0; i < lines.Length; i++) Log("  " + lines[i].Trim());
                Log("====================");
            } catch { }
            if (chkShortcut.Checked) {
                try {
                    string link = Core.DesktopShortcutPath("PCL 我的世界启动器");
                    Core.CreateShortcut(link, exe, dir, "PCL 我的世界启动器");
                    Log("已创建桌面快捷方式：" + link);
                } catch (Exception ex) { Log("创建快捷方式失败：" + ex.Message); }
            }
            // Posted without waiting, so the question below may appear before these updates are
            // drawn.
            BeginInvoke((MethodInvoker)delegate {
                btnOpen.Enabled = true;
                bar.Value = 100;
                SetStatus(100, "安装完成！");
            });
            bool go;
            // When auto-start is ticked, the question is skipped and the launcher starts at once.
            if (chkLaunch.Checked) {
                go = true;
            } else {
                // The question is asked on the UI thread, like every other dialog of the workers.
                go = (DialogResult)Invoke((Func<DialogResult>)delegate { return MessageBox.Show(this, "安装完成！\r\n\r\n启动器位置：" + exe
                    + (info.Length > 0 ? "\r\n\r\n" + info : "")
                    + (summary.Length > 0 ? "\r\n\r\n【安装摘要】\r\n" + summary : "")
                    + "\r\n\r\n现在打开 PCL 吗？", "安装完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information); }) == DialogResult.Yes;
            }
            if (go) {
                // Uses the install folder as the working directory. A start failure is shown
                // without blocking the worker.
                try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir }); } catch (Exception ex) {
                    BeginInvoke((MethodInvoker)delegate { MessageBox.Show(this, "启动失败，可以自己到文件夹里双击 PCL.exe：" + ex.Message); });
                }
            }
        }

        /// <summary>
        /// Posted with BeginInvoke, so the caller's finally block clears busy while the box is
        /// still open. Yes opens the download page.
        /// </summary>
        void ShowFail(string msg) {
            BeginInvoke((MethodInvoker)delegate {
                DialogResult dr = MessageBox.Show(this, "自动安装失败：" + msg + "\r\n\r\n可以试试：\r\n1. 点下面的按钮去官网手动下载，再用“② 用我下载的 PCL 压缩包安装”；\r\n2. 检查网络后重试。\r\n\r\n现在打开官网下载页吗？",
                    "安装失败", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr == DialogResult.Yes) btnSite_Click(null, null);
            });
        }
    }
}
