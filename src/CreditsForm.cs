/*
 * Builds a resizable credits dialog that shows Core.CreditsText in a read-only text box above a
 * row of buttons. Most buttons open another dialog modally, owned by this form. One deletes local
 * records after confirmation, and one runs a callback supplied by the caller. Every layout number
 * is worked out once, from the starting 1000x440 client size, and anchors keep the parts in place
 * when the form is resized.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PclInstaller
{
    public class CreditsForm : AppForm
    {
        /// <summary>
        /// Set by whoever opens the form. If it is still null, the update button does nothing.
        /// </summary>
        public Action OnCheckUpdate;

        public CreditsForm()
        {
            var fontName = Core.PickFontFamily();

            Text = "制作人";
            ClientSize = new Size(1000, 440);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            // At the starting width, the left-anchored row ends at 736 + 130 = 866 and the close
            // button starts at 1000 - 116 = 884. Keeping the width near that size stops the close
            // button from sliding over the row.
            MinimumSize = new Size(1020, 320);
            Font = new Font(fontName, 10f);
            AutoScaleMode = AutoScaleMode.Dpi;
            // Every position and size in this constructor is written in 96-DPI pixels and scaled
            // to the screen's DPI.
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);

            var box = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                BorderStyle = BorderStyle.None,
                BackColor = SystemColors.Control,
                HideSelection = true,
                Text = Core.CreditsText.Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            // With no selection, the text does not open highlighted.
            box.SelectionStart = 0;
            box.SelectionLength = 0;
            box.Location = new Point(16, 14);
            // The box fills the form above the button row. At 1000x440 it is 968 wide (16px side
            // margins) and 440 - 14 - 44 - 14 = 368 tall. With all four anchors it grows with the
            // form.
            box.Size = new Size(ClientSize.Width - 32, ClientSize.Height - 14 - 44 - 14);
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(box);

            var btnAg = new Button { Text = "查看用户协议", Size = new Size(150, 32) };
            // The row sits 44 px above the bottom, so at a height of 440 its top is at 396. That
            // leaves 12 px below each 32 px button. Each button starts 10 px after the one before
            // it: 16 + 150 + 10 = 176.
            btnAg.Location = new Point(16, ClientSize.Height - 44);
            btnAg.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // The using block disposes the child dialog once ShowDialog returns.
            btnAg.Click += (s, e) => { using (var f = new AgreementForm(false)) { f.ShowDialog(this); } };
            Controls.Add(btnAg);

            var btnSrc = new Button { Text = "查看源代码", Size = new Size(130, 32) };
            btnSrc.Location = new Point(176, ClientSize.Height - 44);
            btnSrc.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnSrc.Click += (s, e) => { using (var f = new SourceForm()) { f.ShowDialog(this); } };
            Controls.Add(btnSrc);

            var btnDis = new Button { Text = "查看免责协议", Size = new Size(130, 32) };
            btnDis.Location = new Point(316, ClientSize.Height - 44);
            btnDis.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnDis.Click += (s, e) => { using (var f = new DisclaimerForm()) { f.ShowDialog(this); } };
            Controls.Add(btnDis);

            var btnClearLocal = new Button { Text = "清除本机记录", Size = new Size(130, 32) };
            btnClearLocal.Location = new Point(456, ClientSize.Height - 44);
            btnClearLocal.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnClearLocal.Click += (s, e) =>
            {
                var ok = MessageBox.Show(this,
                    "会删除：\r\n" +
                    "  · 安装日志和下载临时文件（%TEMP%\\PCL-Setup）\r\n" +
                    "  · 用户协议同意记录\r\n" +
                    "  · 本程序旁边的 .ini 配置（如果你改过）\r\n\r\n" +
                    "删除后下次打开会重新弹用户协议。\r\n（程序本身和已装好的 PCL 不受影响）\r\n\r\n确定清除吗？",
                    "清除本机记录", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (ok != DialogResult.Yes) return;
                // The returned text is the only report the user sees. A failure to delete the ini
                // below is swallowed and does not change that message.
                var msg = Core.UninstallOwnData(true, true);
                try
                {
                    var ini = Core.ConfigPath();
                    if (System.IO.File.Exists(ini)) System.IO.File.Delete(ini);
                }
                catch { }
                MessageBox.Show(this, msg, "已清除", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            Controls.Add(btnClearLocal);

            var btnUpd = new Button { Text = "检查更新", Size = new Size(130, 32) };
            btnUpd.Location = new Point(596, ClientSize.Height - 44);
            btnUpd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnUpd.Click += (s, e) =>
            {
                // The form only forwards the click; all update logic lives in the callback.
                if (OnCheckUpdate != null) OnCheckUpdate();
            };
            Controls.Add(btnUpd);

            var btnSponsor = new Button { Text = "赞助作者", Size = new Size(130, 32) };
            btnSponsor.Location = new Point(736, ClientSize.Height - 44);
            btnSponsor.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnSponsor.Click += (s, e) =>
            {
                using (var f = new SponsorQrForm()) { f.ShowDialog(this); }
            };
            Controls.Add(btnSponsor);

            var btnClose = new Button { Text = "关闭", Size = new Size(100, 32) };
            btnClose.Location = new Point(ClientSize.Width - 16 - 100, ClientSize.Height - 44);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // With DialogResult set, a click closes the modal form. Registering the button as both
            // AcceptButton and CancelButton means Enter and Esc also close it.
            btnClose.DialogResult = DialogResult.OK;
            Controls.Add(btnClose);
            AcceptButton = btnClose;
            CancelButton = btnClose;
        }
    }
}
