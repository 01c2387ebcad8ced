/*
 * Builds the installer's modal windows in code: an agreement prompt, a disclaimer viewer, an
 * embedded-source viewer, a sponsor prompt with its QR-code window, and a two-way mode picker.
 * Every window derives from AppForm, which applies the shared icon and keeps the window off the
 * taskbar. Text, fonts, the source and the QR image all come from Core static members. Callers
 * open a form with ShowDialog and then read DialogResult or the public fields Agreed and Choice.
 * The agreement and sponsor prompts open the disclaimer and QR windows as owned child dialogs.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO.Compression;
[assembly: AssemblyTitle("PCL一键安装助手")]
[assembly: AssemblyFileVersion("2.12.0.0")]

namespace PclInstaller
{
    public class AppForm : Form
    {
        public AppForm()
        {
            // The icon load is wrapped in an empty catch, so a failure in Core.AppIcon or in
            // assigning the icon leaves the default icon and never stops construction; a null icon
            // also keeps the default.
            try { Icon ic = Core.AppIcon(); if (ic != null) this.Icon = ic; } catch { }
            // Applies to every subclass, because the base constructor runs before the subclass
            // body.
            this.ShowInTaskbar = false;
        }
    }
    public class AgreementForm : AppForm
    {
        /// <summary>
        /// Only the OK button's click handler sets this, so closing with the title-bar X or
        /// pressing Esc leaves it false.
        /// </summary>
        public bool Agreed;
        public AgreementForm(bool firstRun)
        {
            string ff = Core.PickFontFamily();
            // firstRun selects the title and label text, and decides whether the window offers
            // agree/decline or only a close button.
            this.Text = firstRun ? "用户协议与免责声明（请阅读后选择）" : "用户协议与免责声明";
            this.ClientSize = new Size(760, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimizeBox = false; this.MaximizeBox = true;
            this.Font = new Font(ff, 9.5f);
            this.MinimumSize = new Size(620, 420);
            // All sizes and positions below are written for 96 DPI, and Dpi mode scales them to
            // the actual screen DPI.
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);

            Label lab = new Label();
            lab.Text = firstRun
                ? "使用本软件前，请先阅读下面的用户协议与免责声明。同意后才能继续使用："
                : "以下是本软件的用户协议与免责声明全文：";
            lab.Location = new Point(14, 12); lab.AutoSize = true;
            // Width 720 with height 0 lets the auto-sized label wrap at 720 px and grow downward,
            // so the box placed at lab.Bottom + 10 follows the wrapped height.
            lab.MaximumSize = new Size(720, 0);
            this.Controls.Add(lab);

            TextBox box = new TextBox();
            box.Multiline = true; box.ReadOnly = true; box.ScrollBars = ScrollBars.Vertical;
            box.WordWrap = true; box.HideSelection = true; box.Font = new Font(ff, 9.5f);
            // Line endings are normalized in two steps: CRLF is collapsed to LF, then every LF is
            // expanded to CRLF, which a multiline TextBox needs to break lines. Expanding directly
            // would turn "a\r\nb" into "a\r\r\nb".
            box.Text = Core.AgreementText.Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Puts the caret at the start with nothing selected, so the text opens scrolled to the
            // top.
            box.SelectionStart = 0; box.SelectionLength = 0;
            box.Location = new Point(14, lab.Bottom + 10);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.Controls.Add(box);

            // The button row's top edge: 560 - 44 = 516, which leaves 12 px under the 32 px
            // buttons.
            int by = this.ClientSize.Height - 44;
            Button bDis = new Button();
            bDis.Text = "查看免责协议"; bDis.Size = new Size(130, 32);
            bDis.Location = new Point(14, by); bDis.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // The disclaimer opens modally with this form as owner and is disposed explicitly,
            // because ShowDialog does not dispose the form it shows.
            bDis.Click += delegate { DisclaimerForm f = new DisclaimerForm(); f.ShowDialog(this); f.Dispose(); };
            this.Controls.Add(bDis);

            if (firstRun)
            {
                Button bOk = new Button();
                bOk.Text = "同意并继续"; bOk.Size = new Size(140, 32);
                // x = 760 - 14 - 140 - 10 - 130 = 466, so this button ends at 606, 10 px left of
                // the decline button at 616.
                bOk.Location = new Point(this.ClientSize.Width - 14 - 140 - 10 - 130, by);
                bOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                // Setting DialogResult on the button makes a click close the modal form with OK,
                // after the Click handler has set Agreed.
                bOk.DialogResult = DialogResult.OK;
                bOk.Click += delegate { this.Agreed = true; };
                // Enter triggers this button; Esc triggers the decline button, which returns
                // Cancel and leaves Agreed false.
                this.Controls.Add(bOk); this.AcceptButton = bOk;
                Button bNo = new Button();
                bNo.Text = "不同意并退出"; bNo.Size = new Size(130, 32);
                bNo.Location = new Point(this.ClientSize.Width - 14 - 130, by);
                bNo.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                bNo.DialogResult = DialogResult.Cancel;
                this.Controls.Add(bNo); this.CancelButton = bNo;
                this.ActiveControl = bOk;
            }
            else
            {
                Button bCl = new Button();
                bCl.Text = "关闭"; bCl.Size = new Size(110, 32);
                bCl.Location = new Point(this.ClientSize.Width - 14 - 110, by);
                bCl.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                bCl.DialogResult = DialogResult.OK;
                // Enter and Esc both map to this single button, so either key closes the viewer
                // with OK.
                this.Controls.Add(bCl); this.AcceptButton = bCl; this.CancelButton = bCl;
                this.ActiveControl = bCl;
            }
            // The box is sized last, once the button row is known: width 760 - 28 = 732 (14 px
            // margins) and height down to 10 px above the buttons. Anchoring on all four sides
            // keeps those margins when the window is resized.
            box.Size = new Size(this.ClientSize.Width - 28, by - 10 - box.Top);
        }
    }
    public class DisclaimerForm : AppForm
    {
        public DisclaimerForm()
        {
            string ff = Core.PickFontFamily();
            this.Text = "免责协议";
            this.ClientSize = new Size(760, 560);
            // CenterParent takes effect because callers open this form with ShowDialog(owner).
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimizeBox = false; this.MaximizeBox = true;
            this.MinimumSize = new Size(600, 400);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.Font = new Font(ff, 9.5f);
            Label lab = new Label(); lab.Text = "下面是本软件的免责协议全文，请仔细阅读：";
            lab.Location = new Point(14, 12); lab.AutoSize = true; 
            lab.MaximumSize = new Size(720,0);
            this.Controls.Add(lab);
            TextBox box = new TextBox();
            box.Multiline = true; box.ReadOnly = true; box.ScrollBars = ScrollBars.Vertical;
            box.WordWrap = true; box.HideSelection = true; box.Font = new Font(ff, 9.5f);
            box.Text = Core.DisclaimerText.Replace("\r\n", "\n").Replace("\n", "\r\n");
            box.SelectionStart = 0; box.SelectionLength = 0;
            box.Location = new Point(14, lab.Bottom + 10);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.Controls.Add(box);
            int by = this.ClientSize.Height - 44;
            Button b = new Button();
            b.Text = "保存为文件"; b.Size = new Size(120, 32);
            b.Location = new Point(14, by);
            b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            b.Click += delegate
            {
                // The file is written from Core.DisclaimerText unchanged, not from the box's
                // CRLF-normalized copy.
                SaveFileDialog sfd = new SaveFileDialog(); sfd.FileName = "免责协议.txt";
                sfd.Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    // Encoding.UTF8 makes WriteAllText emit a byte-order mark. A write failure is
                    // reported with the exception message, and the dialog stays open.
                    try { File.WriteAllText(sfd.FileName, Core.DisclaimerText, Encoding.UTF8); MessageBox.Show(this, "已保存到：\r\n" + sfd.FileName, "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch (Exception ex) { MessageBox.Show(this, "保存失败：" + ex.Message, "失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            };
            this.Controls.Add(b);
            Button c = new Button();
            c.Text = "关闭"; c.Size = new Size(110, 32);
            c.Location = new Point(this.ClientSize.Width - 14 - 110, by);
            c.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            c.DialogResult = DialogResult.OK; this.Controls.Add(c);
            this.AcceptButton = c; this.CancelButton = c; this.ActiveControl = c;
            box.Size = new Size(this.ClientSize.Width - 28, by - 10 - box.Top);
        }
    }
    public class SourceForm : AppForm
    {
        public SourceForm()
        {
            string ff = Core.PickFontFamily();
            this.Text = "源代码（C# 单文件，就是本程序全部代码）";
            this.ClientSize = new Size(820, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimizeBox = false; this.MaximizeBox = true;
            this.MinimumSize = new Size(520, 360);
            this.Font = new Font(ff, 9.5f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);

            // An empty string means no source is embedded; both the label text and the save
            // button's enabled state depend on that length.
            string src = Core.LoadEmbeddedSource();
            Label lab = new Label();
            // The character count is taken from the raw string, before the line endings are
            // normalized.
            lab.Text = src.Length > 0
                ? ("下面是本程序的内置源代码（共 " + src.Length + " 个字符）。你可以直接看、也可以“保存为文件”。")
                : "这个版本没有内置源代码。";
            lab.Location = new Point(12, 10); lab.AutoSize = true; lab.MaximumSize = new Size(this.ClientSize.Width - 24, 0);
            this.Controls.Add(lab);
            TextBox box = new TextBox();
            // No word wrap plus both scroll bars keeps each source line on one row.
            box.Multiline = true; box.ReadOnly = true; box.WordWrap = false;
            box.ScrollBars = ScrollBars.Both; box.HideSelection = true;
            box.Font = new Font(PickMonoFont(), 9f);
            box.Text = src.Replace("\r\n", "\n").Replace("\n", "\r\n");
            box.SelectionStart = 0; box.SelectionLength = 0;
            box.Location = new Point(12, lab.Bottom + 8);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.Controls.Add(box);
            int by = this.ClientSize.Height - 44;
            Button save = new Button();
            save.Text = "保存为文件"; save.Size = new Size(120, 32);
            save.Location = new Point(12, by);
            save.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Disabled when nothing is embedded, so the save handler never writes an empty file.
            save.Enabled = src.Length > 0;
            save.Click += delegate
            {
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.FileName = "PCL一键安装助手-源代码.cs";
                sfd.Filter = "C# 源代码 (*.cs)|*.cs|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    try { File.WriteAllText(sfd.FileName, src, Encoding.UTF8); MessageBox.Show(this, "已保存到：\r\n" + sfd.FileName, "保存成功", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                    catch (Exception ex) { MessageBox.Show(this, "保存失败：" + ex.Message, "失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                }
            };
            this.Controls.Add(save);
            Button close = new Button();
            close.Text = "关闭"; close.Size = new Size(100, 32);
            close.Location = new Point(this.ClientSize.Width - 12 - 100, by);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            close.DialogResult = DialogResult.OK; this.Controls.Add(close);
            this.AcceptButton = close; this.CancelButton = close; this.ActiveControl = close;
            // Width 820 - 24 = 796 (12 px margins); the height stops 8 px above the button row.
            box.Size = new Size(this.ClientSize.Width - 24, by - 8 - box.Top);
        }
        // 等宽字体用于显示源码（Consolas 优先，都没有就用界面字体）
        private static string PickMonoFont()
        {
            // Candidates in order of preference; the first one installed wins.
            string[] cands = { "Consolas", "Courier New", "Lucida Console", "Courier" };
            for (int i = 0; i < cands.Length; i++)
            {
                // GDI+ quietly substitutes another family when the requested one is missing, so
                // comparing the created font's Name with the requested name shows whether it is
                // actually installed. The probe font is disposed, and a constructor exception
                // skips that candidate.
                try { using (Font f = new Font(cands[i], 9f)) { if (String.Equals(f.Name, cands[i], StringComparison.OrdinalIgnoreCase)) return cands[i]; } }
                catch { }
            }
            // Falls back to the UI font family when none of the monospace candidates is present.
            return Core.PickFontFamily();
        }
    }
    public class SponsorForm : AppForm
    {
        public SponsorForm()
        {
            string ff = Core.PickFontFamily();
            this.Text = "支持一下作者";
            this.ClientSize = new Size(580, 316);
            this.StartPosition = FormStartPosition.CenterScreen;
            // The window cannot be resized, so the fixed pixel positions below stay valid.
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false; this.MinimizeBox = false;
            this.ShowInTaskbar = false; this.Font = new Font(ff, 10f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            Label t = new Label();
            t.Text = "这个工具完全免费 ☕";
            t.Font = new Font(ff, 15f, FontStyle.Bold);
            t.AutoSize = true;
            t.Location = new Point(26, 22);
            this.Controls.Add(t);
            Label d = new Label();
            d.Text =
                "从下载 PCL 到装好、建快捷方式、一键卸载，全部不要钱，也没有广告、不收集任何信息。\r\n"
              + "如果它帮你省了点时间，可以扫码请作者喝杯奶茶（完全自愿）。";
            d.AutoSize = false;
            d.Location = new Point(28, 68);
            d.Size = new Size(this.ClientSize.Width - 56, 62);
            this.Controls.Add(d);
            Label t2 = new Label();
            t2.ForeColor = SystemColors.GrayText;
            t2.Text =
                "点「① 赞助一下」才会显示微信收款码；点「② 不赞助，直接使用」功能完全一样。\r\n"
              + "（这个提示只出现这一次，以后想赞助：主界面右上角「制作人」→「赞助作者」）";
            t2.AutoSize = false;
            t2.Location = new Point(28, 140);
            t2.Size = new Size(this.ClientSize.Width - 56, 58);
            this.Controls.Add(t2);
            Button bSure = new Button();
            bSure.Text = "① 赞助一下";
            bSure.Size = new Size(160, 38);
            // Both buttons sit at y = 316 - 58 = 258, 20 px above the bottom of their 38 px
            // height.
            bSure.Location = new Point(28, this.ClientSize.Height - 58);
            // Shows the QR window modally and then closes this prompt, whatever happens in the QR
            // window.
            bSure.Click += delegate
            {
                SponsorQrForm f = new SponsorQrForm();
                f.ShowDialog(this); f.Dispose();
                this.Close();
            };
            this.Controls.Add(bSure);
            Button bNo = new Button();
            bNo.Text = "② 不赞助，直接使用";
            bNo.Size = new Size(190, 38);
            bNo.Location = new Point(200, this.ClientSize.Height - 58);
            bNo.Click += delegate { this.Close(); };
            this.Controls.Add(bNo);
            // Enter and Esc both choose not sponsoring, so the QR code appears only through an
            // explicit click on the first button.
            this.AcceptButton = bNo;
            this.CancelButton = bNo;
            this.ActiveControl = bNo;
        }
    }
    public class SponsorQrForm : AppForm
    {
        public SponsorQrForm()
        {
            string ff = Core.PickFontFamily();
            this.Text = "赞助作者";
            this.ClientSize = new Size(440, 596);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false; this.MinimizeBox = false;
            this.Font = new Font(ff, 10f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            Label t = new Label();
            t.Text = "微信扫码，金额随意 🙏";
            t.Font = new Font(ff, 14f, FontStyle.Bold);
            t.AutoSize = true;
            t.Location = new Point(24, 16);
            this.Controls.Add(t);
            PictureBox pb = new PictureBox();
            pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.BorderStyle = BorderStyle.FixedSingle;
            pb.BackColor = Color.White;
            pb.Location = new Point(24, 56);
            // The picture area is 440 - 48 = 392 px wide and 400 high; Zoom scales the image to
            // fit while keeping its aspect ratio.
            pb.Size = new Size(this.ClientSize.Width - 48, 400);
            // A null result leaves the picture box blank white, and the caption below switches to
            // the hint text.
            Image img = Core.LoadSponsorImage();
            if (img != null) pb.Image = img;
            this.Controls.Add(pb);
            Label t2 = new Label();
            t2.ForeColor = SystemColors.GrayText;
            t2.Text = img != null
                ? "赞助完全自愿：不赞助也一样能用，功能没有任何区别。谢谢支持 ☕"
                : "（没有找到内置的赞助码图片；把一张「赞助码.jpg」放在本程序旁边就会显示）";
            t2.AutoSize = false;
            t2.Location = new Point(24, 468);
            t2.Size = new Size(this.ClientSize.Width - 48, 46);
            this.Controls.Add(t2);
            Button b = new Button();
            b.Text = "关闭";
            b.Size = new Size(110, 34);
            // x = 440 - 24 - 110 = 306 and y = 596 - 58 = 538 put the close button in the
            // bottom-right corner with a 24 px right margin.
            b.Location = new Point(this.ClientSize.Width - 24 - 110, this.ClientSize.Height - 58);
            b.DialogResult = DialogResult.OK;
            this.Controls.Add(b);
            this.AcceptButton = b;
            this.CancelButton = b;
        }
    }

    public class ModeForm : AppForm
    {
        /// <summary>
        /// Stays 0 if the window is closed with the title-bar X; the buttons set 1 for repair and 2
        /// for the normal download.
        /// </summary>
        public int Choice;
        public ModeForm()
        {
            string ff = Core.PickFontFamily();
            this.Text = "请选择要做什么";
            this.ClientSize = new Size(600, 268);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false; this.MinimizeBox = false;
            this.Font = new Font(ff, 10f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            Label head = new Label();
            head.Text = "要做什么？";
            head.Font = new Font(ff, 14f, FontStyle.Bold);
            head.AutoSize = true; head.Location = new Point(24, 16);
            this.Controls.Add(head);
            Label tip = new Label();
            tip.Text = "PCL 里下不了原版游戏（被举报/拦截）就选 ① 修一下；\r\n否则选 ②，正常下载安装 PCL。";
            tip.AutoSize = false;
            tip.Location = new Point(26, 56);
            tip.Size = new Size(this.ClientSize.Width - 52, 46);
            this.Controls.Add(tip);
            Button b1 = new Button();
            b1.Text = "① 修复 PCL 不能下载原版游戏";
            b1.Size = new Size(this.ClientSize.Width - 48, 42);
            b1.Location = new Point(24, 112);
            // Close() without a DialogResult makes ShowDialog return Cancel for either button, so
            // callers must read Choice to learn which one was pressed.
            b1.Click += delegate { this.Choice = 1; this.Close(); };
            this.Controls.Add(b1);
            Button b2 = new Button();
            b2.Text = "② 进入原来的下载";
            b2.Size = new Size(this.ClientSize.Width - 48, 42);
            b2.Location = new Point(24, 166);
            b2.Click += delegate { this.Choice = 2; this.Close(); };
            this.Controls.Add(b2);
        }
    }
}
