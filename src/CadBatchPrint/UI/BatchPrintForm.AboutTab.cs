/*
 * Builds the About tab: a padded shell holds a card, and inside it a one-column, eight-row stack
 * shows the title, version, feature summary, a divider, the privacy heading and text, another
 * divider, and a wrapping row with the group label and two buttons. The copy button puts the group
 * number on the clipboard and confirms it. The QR button calls ShowGroupQr, which loads an
 * embedded PNG into a modal viewer and disposes the stream, the images and the form once the
 * dialog closes.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Image = System.Drawing.Image;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// The control tree is built first and the shell is attached to page last, so a second call
        /// would add a second shell.
        /// </summary>
        private void BuildAboutTab(TabPage page)
        {
            var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1, Padding = new Padding(18) };
            var card = CompactCard("春晖批打");
            card.Margin = new Padding(6); card.Padding = new Padding(22, 18, 22, 18);

            // Rows 0 to 6 have fixed heights that add up to 266 px. Rows 3 and 6 are 1 px tall and
            // hold the divider panels. The last row takes 100 percent of whatever height is left,
            // which goes to the join row.
            var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(6) };
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var title = AppTheme.Label("solvafen CAD 批量成套出图系统", 15, true, AppTheme.Text);
            title.Dock = DockStyle.Fill; title.TextAlign = ContentAlignment.MiddleLeft;
            stack.Controls.Add(title, 0, 0);
            // GetName().Version can be null, so the label falls back to the fixed text shown.
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionLabel = AppTheme.Label("版本 " + (version == null ? "1.1.15" : version.ToString()) + "  ·  支持 AutoCAD 2014–2027", 10, false, AppTheme.Primary);
            versionLabel.Dock = DockStyle.Fill; versionLabel.TextAlign = ContentAlignment.MiddleLeft;
            stack.Controls.Add(versionLabel, 0, 1);
            var purpose = AppTheme.Label("图框智能识别  ·  当前图纸与多文档批打  ·  PDF 合并与书签\r\n字体缺字安全修复  ·  图纸预检  ·  文件夹图纸估价", 10, false, AppTheme.Text);
            purpose.Dock = DockStyle.Fill; purpose.AutoSize = false; purpose.TextAlign = ContentAlignment.MiddleLeft;
            stack.Controls.Add(purpose, 0, 2);
            stack.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Border, Margin = new Padding(0) }, 0, 3);
            var privacyTitle = AppTheme.Label("安全与隐私", 10, true, AppTheme.Text);
            privacyTitle.Dock = DockStyle.Fill; privacyTitle.TextAlign = ContentAlignment.BottomLeft;
            stack.Controls.Add(privacyTitle, 0, 4);
            var privacy = AppTheme.Label("图框识别、字体检查和打印处理均在本机 AutoCAD 内完成，不会自动上传 DWG。联网授权仅提交产品标识、插件版本、机器码哈希、完整性校验值以及激活时填写的手机号和序列号；本机保留脱敏诊断日志。", 9.5f, false, AppTheme.Text);
            privacy.Dock = DockStyle.Fill; privacy.AutoSize = false; privacy.TextAlign = ContentAlignment.TopLeft; privacy.Padding = new Padding(0, 8, 0, 0);
            stack.Controls.Add(privacy, 0, 5);
            stack.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = AppTheme.Border, Margin = new Padding(0) }, 0, 6);

            // WrapContents lets the buttons drop to a new line when the card is narrower than the
            // 430 px label plus its margin and both buttons.
            var join = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 20, 0, 0), WrapContents = true };
            var joinLabel = AppTheme.Label("春晖AI软件交流群  ·  123456789", 11, true, AppTheme.Text);
            joinLabel.Width = 430; joinLabel.Margin = new Padding(0, 8, 18, 0);
            var copyButton = AppTheme.Button("复制群号", false, 110);
            copyButton.Height = 32;
            copyButton.Click += (s, e) => { Clipboard.SetText("123456789"); MessageBox.Show("群号 123456789 已复制。", "官方交流群"); };
            var qrButton = AppTheme.Button("查看入群二维码", true, 150);
            qrButton.Height = 32;
            qrButton.Click += (s, e) => ShowGroupQr();
            join.Controls.AddRange(new Control[] { joinLabel, copyButton, qrButton });
            stack.Controls.Add(join, 0, 7);

            card.Controls.Add(stack);
            // If the card already holds docked children, bringing the Fill-docked stack to the
            // front makes it dock last, so it takes only the remaining space.
            stack.BringToFront();
            shell.Controls.Add(card, 0, 0);
            page.Controls.Add(shell);
        }

        private void ShowGroupQr()
        {
            // The resource name must match the embedded file's full manifest name. A mismatch
            // gives a null stream, which shows the message below instead of throwing.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CadBatchPrint.Resources.QQGroup.png"))
            {
                if (stream == null) { MessageBox.Show("入群二维码资源未找到。", "官方交流群"); return; }
                // Copying into a new Bitmap gives an image that no longer depends on the stream,
                // which GDI+ otherwise needs to keep open for the image's lifetime.
                using (var raw = Image.FromStream(stream))
                using (var image = new Bitmap(raw))
                using (var viewer = new Form { Text = "春晖AI软件交流群 · 123456789", Width = 520, Height = 680, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Icon = this.Icon, ShowIcon = true, MaximizeBox = false, MinimizeBox = false })
                {
                    var picture = new PictureBox { Dock = DockStyle.Fill, Image = image, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, Padding = new Padding(12) };
                    var copy = AppTheme.Button("复制群号 123456789", true, 220);
                    copy.Dock = DockStyle.Bottom; copy.Height = 42;
                    copy.Click += (s, e) => Clipboard.SetText("123456789");
                    // copy is added after picture, so it docks first and claims the bottom strip
                    // before picture fills the rest.
                    viewer.Controls.Add(picture); viewer.Controls.Add(copy);
                    // ShowDialog blocks until the viewer closes, and the using blocks then dispose
                    // viewer, image, raw and stream in that order.
                    viewer.ShowDialog(this);
                }
            }
        }
    }
}
