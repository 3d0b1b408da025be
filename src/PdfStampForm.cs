/*
 * Batch-stamps page numbers, and optionally a text watermark, onto the margins of PDF files
 * through a WinForms form. Picked or dropped paths are filtered by SetFiles into the shared files
 * list. GoClick copies that list and hands each path to TargetPath and then Stamp. Stamp reads
 * every setting straight from the controls, so the form must be fully built by InitUi before any
 * stamping, including the test entry points. Each page is drawn on in append mode, with the
 * watermark first and the page number over it, and the result is saved to a new file beside the
 * source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

// 批量给 PDF 加页码（可选加文字水印）
// 不改动原有内容，只在每页页缘空白处写字——扫描件、图片型 PDF 都能用
namespace GreenToolbox {
    public class PdfStampForm : Form {
        // 要标注的文件；支持多选/拖拽，逐个处理
        List<string> files = new List<string>();

        TextBox txtFile;
        ComboBox cmbPos, cmbFmt, cmbFont, cmbWmColor;
        TextBox txtTpl, txtWm;
        NumericUpDown numStart, numSize, numWmSize;
        CheckBox chkSkipFirst, chkTile, chkTilt, chkWm;
        Button btnPick, btnGo;
        ProgressBar progress;
        Label lblStatus;

        static readonly Color COL_GREEN = Color.FromArgb(0, 145, 88);
        static readonly Color COL_PANEL = Color.FromArgb(245, 249, 246);
        static readonly Color COL_GRAY = Color.FromArgb(120, 130, 124);

        public PdfStampForm() { InitUi(); }

        /// <summary>
        /// Builds every control and lays it out by hand, with px/py and ix/iy/wx/wy as running
        /// offsets. The default indexes and the disabled state set here must match what FmtChange
        /// and WmToggle would produce, because those handlers only run on a change.
        /// </summary>
        void InitUi() {
            Text = "PDF 加页码水印 - 绿色工具箱";
            Font = new Font("Microsoft YaHei UI", 9.5f);
            BackColor = Color.White; ForeColor = Color.FromArgb(34, 40, 36);
            ClientSize = new Size(760, 520);
            MinimumSize = new Size(700, 500);
            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;

            int px = 16, py = 14;
            Label lblIntro = new Label();
            lblIntro.Text = "给 PDF 每页加页码，可同时压一层文字水印。原文件不动，结果存为 原名_已标注.pdf";
            lblIntro.AutoSize = true; lblIntro.ForeColor = COL_GRAY;
            lblIntro.Location = new Point(px, py);
            Controls.Add(lblIntro);

            py += 28;
            txtFile = new TextBox();
            txtFile.Location = new Point(px, py);
            txtFile.Size = new Size(600, 26);
            txtFile.ReadOnly = true;
            txtFile.BackColor = COL_PANEL;
            Controls.Add(txtFile);
            btnPick = MkBtn("选择 PDF…", px + 610, py - 2, 118, false, PickClick);

            py += 40;
            GroupBox gbNum = new GroupBox();
            gbNum.Text = "页码"; gbNum.Location = new Point(px, py);
            gbNum.Size = new Size(728, 176);
            gbNum.ForeColor = Color.FromArgb(34, 40, 36);
            Controls.Add(gbNum);
            int ix = 16, iy = 30;
            Label lp = new Label(); lp.Text = "位置"; lp.AutoSize = true; lp.ForeColor = COL_GRAY;
            lp.Location = new Point(ix, iy + 4); gbNum.Controls.Add(lp);
            cmbPos = new ComboBox();
            cmbPos.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPos.Items.AddRange(new[] { "页脚 · 居中", "页脚 · 靠右", "页脚 · 靠左", "页眉 · 居中", "页眉 · 靠右" });
            cmbPos.SelectedIndex = 0;
            cmbPos.Location = new Point(ix + 44, iy); cmbPos.Size = new Size(140, 26);
            gbNum.Controls.Add(cmbPos);

            Label lf = new Label(); lf.Text = "格式"; lf.AutoSize = true; lf.ForeColor = COL_GRAY;
            lf.Location = new Point(ix + 204, iy + 4); gbNum.Controls.Add(lf);
            cmbFmt = new ComboBox();
            cmbFmt.DropDownStyle = ComboBoxStyle.DropDownList;
            // Indexes 0 to 4 must stay in the same order as the preset array in FmtChange. Index 5
            // is the custom entry that unlocks txtTpl.
            cmbFmt.Items.AddRange(new[] { "第 {page} 页 / 共 {total} 页", "{page} / {total}", "- {page} -", "第 {page} 页", "{page}", "自定义（在下面填）" });
            cmbFmt.SelectedIndex = 0;
            cmbFmt.Location = new Point(ix + 248, iy); cmbFmt.Size = new Size(200, 26);
            cmbFmt.SelectedIndexChanged += FmtChange;
            gbNum.Controls.Add(cmbFmt);
            txtTpl = new TextBox();
            txtTpl.Location = new Point(ix + 460, iy); txtTpl.Size = new Size(240, 26);
            txtTpl.Text = "第 {page} 页 / 共 {total} 页";
            txtTpl.Enabled = false;
            gbNum.Controls.Add(txtTpl);

            iy += 42;
            Label lft = new Label(); lft.Text = "字体"; lft.AutoSize = true; lft.ForeColor = COL_GRAY;
            lft.Location = new Point(ix, iy + 4); gbNum.Controls.Add(lft);
            cmbFont = new ComboBox();
            cmbFont.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFont.Items.AddRange(new[] { "黑体（最清楚）", "仿宋", "楷体", "等线", "Arial（纯数字）" });
            cmbFont.SelectedIndex = 0;
            cmbFont.Location = new Point(ix + 44, iy); cmbFont.Size = new Size(140, 26);
            gbNum.Controls.Add(cmbFont);

            Label lfs = new Label(); lfs.Text = "字号"; lfs.AutoSize = true; lfs.ForeColor = COL_GRAY;
            lfs.Location = new Point(ix + 204, iy + 4); gbNum.Controls.Add(lfs);
            numSize = new NumericUpDown();
            numSize.Minimum = 6; numSize.Maximum = 24; numSize.Value = 9;
            numSize.Location = new Point(ix + 248, iy); numSize.Size = new Size(56, 26);
            gbNum.Controls.Add(numSize);

            Label ls = new Label(); ls.Text = "起始页码"; ls.AutoSize = true; ls.ForeColor = COL_GRAY;
            ls.Location = new Point(ix + 320, iy + 4); gbNum.Controls.Add(ls);
            numStart = new NumericUpDown();
            // A start of 0 is allowed, so the first stamped number can be 0.
            numStart.Minimum = 0; numStart.Maximum = 9999; numStart.Value = 1;
            numStart.Location = new Point(ix + 396, iy); numStart.Size = new Size(64, 26);
            gbNum.Controls.Add(numStart);
            chkSkipFirst = new CheckBox();
            chkSkipFirst.Text = "首页不加页码（封面、目录）";
            chkSkipFirst.AutoSize = true;
            chkSkipFirst.Location = new Point(ix + 480, iy + 2);
            gbNum.Controls.Add(chkSkipFirst);

            iy += 46;
            Label lnote = new Label();
            lnote.Text = "提示：页码写在页面边缘的空白处，不改动原有内容；扫描件、图片型 PDF 同样适用。";
            lnote.AutoSize = true; lnote.ForeColor = COL_GRAY;
            lnote.Location = new Point(ix, iy);
            gbNum.Controls.Add(lnote);

            py += 190;
            GroupBox gbWm = new GroupBox();
            gbWm.Text = "文字水印（可选）";
            gbWm.Location = new Point(px, py); gbWm.Size = new Size(728, 130);
            gbWm.ForeColor = Color.FromArgb(34, 40, 36);
            Controls.Add(gbWm);
            int wx = 16, wy = 30;
            chkWm = new CheckBox();
            chkWm.Text = "启用水印";
            chkWm.AutoSize = true;
            chkWm.Location = new Point(wx, wy + 2);
            chkWm.CheckedChanged += WmToggle;
            gbWm.Controls.Add(chkWm);
            txtWm = new TextBox();
            txtWm.Location = new Point(wx + 100, wy); txtWm.Size = new Size(196, 26);
            txtWm.Text = "内部资料";
            txtWm.Enabled = false;
            gbWm.Controls.Add(txtWm);
            Label lws = new Label(); lws.Text = "字号"; lws.AutoSize = true; lws.ForeColor = COL_GRAY;
            lws.Location = new Point(wx + 310, wy + 4); gbWm.Controls.Add(lws);
            numWmSize = new NumericUpDown();
            numWmSize.Minimum = 10; numWmSize.Maximum = 160; numWmSize.Value = 48;
            numWmSize.Location = new Point(wx + 354, wy); numWmSize.Size = new Size(64, 26);
            numWmSize.Enabled = false;
            gbWm.Controls.Add(numWmSize);
            Label lwc = new Label(); lwc.Text = "颜色"; lwc.AutoSize = true; lwc.ForeColor = COL_GRAY;
            lwc.Location = new Point(wx + 428, wy + 4); gbWm.Controls.Add(lwc);
            cmbWmColor = new ComboBox();
            cmbWmColor.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbWmColor.Items.AddRange(new[] { "浅灰", "淡红", "淡蓝", "深灰" });
            cmbWmColor.SelectedIndex = 0;
            cmbWmColor.Location = new Point(wx + 468, wy); cmbWmColor.Size = new Size(90, 26);
            cmbWmColor.Enabled = false;
            gbWm.Controls.Add(cmbWmColor);

            wy += 42;
            chkTilt = new CheckBox();
            chkTilt.Text = "倾斜 45°";
            chkTilt.AutoSize = true;
            chkTilt.Location = new Point(wx + 100, wy);
            chkTilt.Checked = true;
            chkTilt.Enabled = false;
            gbWm.Controls.Add(chkTilt);
            chkTile = new CheckBox();
            chkTile.Text = "整页平铺（防截图盗用）";
            chkTile.AutoSize = true;
            chkTile.Location = new Point(wx + 206, wy);
            chkTile.Enabled = false;
            gbWm.Controls.Add(chkTile);

            py += 144;
            btnGo = new Button();
            btnGo.Text = "开始处理";
            btnGo.Location = new Point(px, py); btnGo.Size = new Size(200, 38);
            btnGo.BackColor = COL_GREEN;
            btnGo.ForeColor = Color.White;
            btnGo.FlatStyle = FlatStyle.Flat;
            btnGo.FlatAppearance.BorderSize = 0;
            btnGo.Click += GoClick;
            Controls.Add(btnGo);

            progress = new ProgressBar();
            progress.Location = new Point(px + 216, py + 8);
            progress.Size = new Size(512, 22);
            Controls.Add(progress);

            py += 48;
            lblStatus = new Label();
            lblStatus.Text = "纯本地处理，文件不上传、不联网。";
            lblStatus.Location = new Point(px, py); lblStatus.AutoSize = true;
            lblStatus.ForeColor = COL_GRAY;
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// The primary flag picks a filled green style. Otherwise the button gets an outlined
        /// style. The button is also added to the form's Controls, so callers don't add it again.
        /// </summary>
        Button MkBtn(string text, int px, int py, int w, bool primary, EventHandler onClick) {
            Button b = new Button();
            b.Text = text; b.Location = new Point(px, py); b.Size = new Size(w, 30);
            b.FlatStyle = FlatStyle.Flat;
            if (primary) { b.BackColor = COL_GREEN; b.ForeColor = Color.White; b.FlatAppearance.BorderSize = 0; }
            else { b.FlatAppearance.BorderColor = COL_GREEN; b.ForeColor = Color.FromArgb(0, 110, 66); }
            b.Click += onClick;
            Controls.Add(b);
            return b;
        }

        // 拖拽进来、以及选中的文件；只保留真实存在的 PDF
        void OnDragEnter(object sender, DragEventArgs e) {
            // Leaving Effect unset for non-file data keeps its default of None, so text or other
            // drags cannot be dropped.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        }
        void OnDragDrop(object sender, DragEventArgs e) {
            string[] f = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (f != null) SetFiles(f);
        }
        void PickClick(object sender, EventArgs e) {
            using (OpenFileDialog d = new OpenFileDialog()) {
                d.Filter = "PDF 文件 (*.pdf)|*.pdf";
                d.Multiselect = true;
                d.Title = "选择要加页码的 PDF（可多选，逐个处理）";
                if (d.ShowDialog() == DialogResult.OK) SetFiles(d.FileNames);
            }
        }
        /// <summary>
        /// Keeps only paths that exist and end in .pdf in any letter case. A file that fails to
        /// open is still kept: Pages reports 0 for it, and the real error appears later when Stamp
        /// runs on it.
        /// </summary>
        void SetFiles(string[] paths) {
            files.Clear();
            foreach (string f in paths)
                if (System.IO.File.Exists(f) && f.ToLower().EndsWith(".pdf")) files.Add(f);
            if (files.Count == 0) { txtFile.Text = ""; return; }
            if (files.Count == 1) {
                System.IO.FileInfo fi = new System.IO.FileInfo(files[0]);
                // Size is shown in KB to at most one decimal, e.g. 1536 bytes gives "1.5".
                txtFile.Text = files[0] + "  （" + Pages(files[0]) + " 页，" + (fi.Length / 1024.0).ToString("0.#") + " KB）";
            } else {
                int total = 0;
                foreach (string f in files) total += Pages(f);
                txtFile.Text = "已选 " + files.Count + " 个 PDF，共 " + total + " 页";
            }
        }
        int Pages(string p) {
            // InformationOnly mode is enough to read the page count. Any failure, such as a
            // damaged or encrypted file, is reported as 0 pages instead of being thrown.
            try { PdfDocument d = PdfReader.Open(p, PdfDocumentOpenMode.InformationOnly); return d.PageCount; }
            catch { return 0; }
        }

        void FmtChange(object sender, EventArgs e) {
            // Only the custom entry makes the template editable. Choosing it keeps the last preset
            // text as a starting point, because the preset copy below only runs for indexes under
            // 5.
            txtTpl.Enabled = cmbFmt.SelectedIndex == 5;
            string[] preset = { "第 {page} 页 / 共 {total} 页", "{page} / {total}", "- {page} -", "第 {page} 页", "{page}" };
            if (cmbFmt.SelectedIndex < 5) txtTpl.Text = preset[cmbFmt.SelectedIndex];
        }
        void WmToggle(object sender, EventArgs e) {
            bool on = chkWm.Checked;
            txtWm.Enabled = on; numWmSize.Enabled = on; cmbWmColor.Enabled = on;
            chkTilt.Enabled = on; chkTile.Enabled = on;
        }
        string FontName() {
            // The default branch covers index 0 and also a missing selection (-1).
            switch (cmbFont.SelectedIndex) {
                case 1: return "FangSong";
                case 2: return "KaiTi";
                case 3: return "DengXian";
                case 4: return "Arial";
                default: return "SimHei";
            }
        }
        XColor WmColor() {
            switch (cmbWmColor.SelectedIndex) {
                case 1: return XColor.FromArgb(255, 235, 200, 200);
                case 2: return XColor.FromArgb(255, 200, 218, 240);
                case 3: return XColor.FromArgb(255, 150, 150, 150);
                default: return XColor.FromArgb(255, 208, 208, 208);
            }
        }

        void GoClick(object sender, EventArgs e) {
            // Both checks run before the button is disabled, so an early return leaves the form
            // usable.
            if (files.Count == 0) { lblStatus.Text = "先选择一个 PDF（也可以直接把文件拖进窗口）。"; return; }
            if (chkWm.Checked && txtWm.Text.Trim().Length == 0) { lblStatus.Text = "启用了水印但没填水印文字。"; return; }
            btnGo.Enabled = false;
            // The bar counts files, not pages, and it moves one step per file whether that file
            // succeeds or fails.
            progress.Maximum = files.Count; progress.Value = 0;
            int ok = 0; StringBuilder fail = new StringBuilder();
            // The first successful output is kept so Explorer can open its folder with that file
            // selected.
            string firstOut = null;
            // The batch runs over its own copy: DoEvents lets a new pick or drop replace files.
            string[] batch = files.ToArray();
            foreach (string src in batch) {
                // Each file has its own try block, so one bad PDF is reported and skipped while
                // the rest of the batch keeps going.
                try {
                    string target = TargetPath(src);        // 每个文件独立去重，不会互相覆盖
                    Stamp(src, target);
                    if (firstOut == null) firstOut = target;
                    ok++; lblStatus.Text = "完成：" + System.IO.Path.GetFileName(target);
                } catch (Exception ex) {
                    // Failures are collected with their messages into one status line, which is
                    // shown after the loop.
                    fail.Append(System.IO.Path.GetFileName(src) + "：" + ex.Message + "  ");
                    lblStatus.Text = "跳过 " + System.IO.Path.GetFileName(src) + "（" + ex.Message + "）";
                }
                progress.Value++;
                Application.DoEvents();                      // 让进度条先动，窗口不假死
            }
            btnGo.Enabled = true;
            if (fail.Length > 0) lblStatus.Text = "完成 " + ok + "/" + batch.Length + "。失败：" + fail.ToString();
            else lblStatus.Text = "全部完成：" + ok + " 个文件，结果在同目录。";
            if (ok > 0) {
                if (MessageBox.Show("处理完成，要打开输出文件夹看一眼吗？", "完成",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                    // Any failure to start Explorer is ignored, because the files are already
                    // saved.
                    try { Process.Start("explorer.exe", "/select,\"" + firstOut + "\""); } catch { }
                }
            }
        }

        // 同目录下不覆盖：已标注.pdf、已标注(2).pdf…
        string TargetPath(string src) {
            string dir = System.IO.Path.GetDirectoryName(src);
            string name = System.IO.Path.GetFileNameWithoutExtension(src) + "_已标注.pdf";
            string p = System.IO.Path.Combine(dir, name);
            int k = 2;
            while (System.IO.File.Exists(p)) {
                p = System.IO.Path.Combine(dir, System.IO.Path.GetFileNameWithoutExtension(src) + "_已标注(" + k + ").pdf");
                k++;
            }
            return p;
        }

        // 测试夹具用：不通过 UI 直接给表单赋值
        public void SetForTest(int pos, bool skipFirst, int start, string tpl, bool wm, string wmText, bool tiled, bool tilt) {
            // Index 5 is the custom format, so FmtChange will not overwrite the template with a
            // preset.
            cmbFmt.SelectedIndex = 5; txtTpl.Text = tpl;
            // pos must be a valid cmbPos index (0 to 4), and start must lie within numStart's
            // range of 0 to 9999.
            cmbPos.SelectedIndex = pos; numStart.Value = start;
            chkSkipFirst.Checked = skipFirst; chkWm.Checked = wm; txtWm.Text = wmText;
            chkTile.Checked = tiled; chkTilt.Checked = tilt;
            // Assigning Checked only raises CheckedChanged when the value changes, so the handler
            // is called directly to bring the watermark controls into line with wm.
            WmToggle(null, null);
        }
        public void StampForTest(string srcPath, string outPath) { Stamp(srcPath, outPath); }

        /// <summary>
        /// Opens the source for modification, draws on each page, and saves a copy to outPath. The
        /// source file itself is never written. Fonts are built once per document, outside the page
        /// loop.
        /// </summary>
        void Stamp(string srcPath, string outPath) {
            PdfDocument doc = PdfReader.Open(srcPath, PdfDocumentOpenMode.Modify);
            int total = doc.PageCount;
            if (total == 0) throw new Exception("这个 PDF 没有页面");
            // last is the number the final page would carry, e.g. start 1 with 10 pages gives 10,
            // and start 0 gives 9. {total} is replaced with this value, not with the page count.
            int start = (int)numStart.Value, last = start + total - 1;
            double size = (double)numSize.Value;
            string tpl = txtTpl.Text.Length > 0 ? txtTpl.Text : "第 {page} 页 / 共 {total} 页";
            // A custom template without {page} gets one appended, e.g. "Page" becomes "Page
            // {page}".
            if (tpl.IndexOf("{page}") < 0) tpl = tpl + " {page}";    // 少了页码就补上，别白标
            XFont nf = MakeFont(FontName(), size);
            XFont wmf = MakeFont(FontName(), (double)numWmSize.Value);

            for (int i = 0; i < total; i++) {
                PdfPage page = doc.Pages[i];
                // Skipping the first page does not shift the numbering: page two still gets start
                // + 1.
                bool first = (i == 0);
                // Append mode draws over the existing page content, and the graphics object is
                // disposed before the next page.
                using (XGraphics g = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append)) {
                    double pw = page.Width.Point, ph = page.Height.Point;
                    // The watermark is drawn before the number, so the page number lands on top of
                    // it.
                    if (chkWm.Checked && txtWm.Text.Trim().Length > 0)
                        DrawWatermark(g, wmf, txtWm.Text.Trim(), pw, ph);
                    if (!(first && chkSkipFirst.Checked)) {
                        int num = start + i;
                        string text = tpl.Replace("{page}", num.ToString()).Replace("{total}", last.ToString());
                        XSize sz = g.MeasureString(text, nf);
                        // The margin grows with the font size, e.g. size 9 gives 35 pt. On an 842
                        // pt tall page, that puts the footer at y = 807 and the header at y = 35.
                        double margin = 26 + size;             // 页面边缘留白，不撞字也不压原文
                        double x, y;
                        switch (cmbPos.SelectedIndex) {
                            // Right-aligned positions keep a fixed 36 pt gap from the right edge,
                            // whatever the text width.
                            case 1: x = pw - 36 - sz.Width; y = ph - margin; break;   // 页脚靠右
                            case 2: x = 36;                 y = ph - margin; break;   // 页脚靠左
                            case 3: x = (pw - sz.Width) / 2; y = margin;     break;   // 页眉居中
                            case 4: x = pw - 36 - sz.Width; y = margin;      break;   // 页眉靠右
                            default: x = (pw - sz.Width) / 2; y = ph - margin; break; // 页脚居中
                        }
                        g.DrawString(text, nf, XBrushes.Black, x, y);
                    }
                }
            }
            // Save writes to the new path, and Close then releases the document.
            doc.Save(outPath);
            doc.Close();
        }

        // 先用选的字体，不在就回退黑体、再回退 Arial
        XFont MakeFont(string family, double size) {
            string[] tries = { family, "SimHei", "Arial" };
            Exception last = null;
            foreach (string t in tries) {
                try { return new XFont(t, size, XFontStyle.Regular,
                        new XPdfFontOptions(PdfFontEncoding.Unicode)); }
                catch (Exception ex) { last = ex; }
            }
            // Only reached if all three families fail. The message names the families tried and
            // gives the last error.
            throw new Exception("找不到可用字体（已试 " + string.Join(", ", tries) + "）：" + (last != null ? last.Message : ""));
        }

        /// <summary>
        /// Draws either one centred copy of the text or a staggered grid across the whole page,
        /// each copy rotated about its own centre.
        /// </summary>
        void DrawWatermark(XGraphics g, XFont f, string text, double pw, double ph) {
            XBrush wb;
            // If building the chosen colour fails, the default light grey is used instead.
            try { wb = new XSolidBrush(WmColor()); }
            catch { wb = new XSolidBrush(XColor.FromArgb(255, 208, 208, 208)); }
            XSize sz = g.MeasureString(text, f);
            double ang = chkTilt.Checked ? 45.0 : 0.0;
            if (chkTile.Checked) {
                // 平铺：每行错位一半，铺满整页，截一页都能看到
                double cw = sz.Width + 60, ch = sz.Height + 90;
                // Two extra columns and rows make sure rotated text still reaches the corners.
                // E.g. pw 595 with a 200 pt wide text gives cw 260, Ceiling(2.29) = 3, so 5
                // columns.
                int cols = (int)Math.Ceiling(pw / cw) + 2;
                int rows = (int)Math.Ceiling(ph / ch) + 2;
                for (int ry = 0; ry < rows; ry++)
                    for (int cx = 0; cx < cols; cx++) {
                        // Even rows start one cell left of the page (x = -260 in the example), and
                        // odd rows are shifted by half a cell, which staggers the grid.
                        double x = cx * cw + (ry % 2 == 0 ? 0 : cw / 2) - cw;  // 往左多铺一列，斜放后不留白边
                        // Rows start half a cell above the top edge, so the first row is partly
                        // clipped.
                        double y = ry * ch - ch / 2;
                        DrawRotated(g, f, wb, text, sz, x, y, ang);
                    }
            } else {
                // Centres the text box on the page, e.g. pw 595 with a 200 pt wide text gives x =
                // 197.5.
                DrawRotated(g, f, wb, text, sz, (pw - sz.Width) / 2, (ph - sz.Height) / 2, ang);
            }
        }

        /// <summary>
        /// Moves the origin to the centre of the text box, rotates there, and draws the text
        /// centred on that point, so the text spins in place instead of around the page corner.
        /// </summary>
        void DrawRotated(XGraphics g, XFont f, XBrush br, string text, XSize sz, double px, double py, double angle) {
            // Saving and restoring the state keeps the rotation from leaking into the later
            // page-number draw on the same graphics object. The finally block restores it even if
            // drawing throws.
            XGraphicsState st = g.Save();
            try {
                g.TranslateTransform(px + sz.Width / 2, py + sz.Height / 2);
                // The angle is negated, so in the page's downward y axis the text rises toward the
                // right.
                g.RotateTransform(-angle);
                g.DrawString(text, f, br, -sz.Width / 2, -sz.Height / 2, XStringFormats.TopLeft);
            } finally {
                g.Restore(st);
            }
        }
    }
}
