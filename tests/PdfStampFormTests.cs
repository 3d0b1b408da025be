/*
 * Exercises PdfStampForm with xUnit: each test gets a fresh temp folder and a shown TestForm,
 * feeds files in through the drag-drop handler, and reads results back from the form's controls
 * or, via PdfPig, from the written PDF. Helpers build blank PDFs with PdfSharp, search the control
 * tree by type and predicate, and click the start button while a timer answers the modal box that
 * follows. Stamp skips the button and calls SetForTest then StampForTest directly. Tests run one
 * at a time because they share the process PATH, the open-forms list and the static font resolver.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GreenToolbox;
using PdfSharp.Fonts;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The static constructor installs FcFontResolver once, before any test creates the form or renders
/// text.
/// </summary>
public class PdfStampFormTests : IDisposable {
    // As Program.Main does under Mono, before the first XFont.
    static PdfStampFormTests() { GlobalFontSettings.FontResolver = new FcFontResolver(); }

    /// <summary>
    /// OnDragDrop is protected, so this subclass exposes it; Drop wraps the paths as FileDrop data
    /// with Copy as both allowed and current effect.
    /// </summary>
    class TestForm : PdfStampForm {
        public void Drop(params string[] paths) {
            OnDragDrop(new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }
    }

    /// <summary>
    /// xUnit builds a new instance per test, so every test starts with an empty folder;
    /// InputChecksWriteNothing counts on that when it counts files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly TestForm form = new TestForm();

    /// <summary>
    /// Showing the form creates its handle, which BeginInvoke in BatchReportsFailedFileAndGoesOn
    /// needs.
    /// </summary>
    public PdfStampFormTests() { Directory.CreateDirectory(dir); form.Show(); }
    public void Dispose() { form.Dispose(); Directory.Delete(dir, true); }

    string MakePdf(string name, int pages) {
        PdfSharp.Pdf.PdfDocument d = new PdfSharp.Pdf.PdfDocument();
        for (int i = 0; i < pages; i++) d.AddPage();
        string p = Path.Combine(dir, name);
        d.Save(p);
        return p;
    }
    /// <summary>
    /// Depth-first through nested containers such as group boxes; returns the first match in
    /// Controls order, or null if none.
    /// </summary>
    static T Find<T>(Control c, Func<T, bool> pick) where T : Control {
        foreach (Control k in c.Controls) {
            if (k is T t && pick(t)) return t;
            T r = Find(k, pick);
            if (r != null) return r;
        }
        return null;
    }
    /// <summary>
    /// Status takes the last Label placed directly on the form; Box takes the only read-only
    /// TextBox found.
    /// </summary>
    string Status { get { return form.Controls.OfType<Label>().Last().Text; } }
    string Box { get { return Find<TextBox>(form, t => t.ReadOnly).Text; } }
    // Clicks 开始处理 and answers the Yes/No box that follows a success.
    void Go(DialogResult answer) {
        // PerformClick does not return while the modal box is open, so the ticks run on that box's
        // message loop; each tick closes any open form other than the main one with the given
        // answer.
        Timer t = new Timer { Interval = 200 };
        t.Tick += (s, e) => {
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o != form);
            if (box != null) { t.Stop(); box.DialogResult = answer; }
        };
        t.Start();
        Find<Button>(form, b => b.Text == "开始处理").PerformClick();
        t.Dispose();
    }
    /// <summary>
    /// The output is always out.pdf, overwritten on each call; its pages are read into memory
    /// before the document is closed.
    /// </summary>
    Page[] Stamp(string src, int pos = 0, bool skipFirst = false, int start = 1, string tpl = "第 {page} 页 / 共 {total} 页",
            bool wm = false, string wmText = "", bool tiled = false) {
        form.SetForTest(pos, skipFirst, start, tpl, wm, wmText, tiled, true);
        string o = Path.Combine(dir, "out.pdf");
        form.StampForTest(src, o);
        using (PdfDocument d = PdfDocument.Open(o)) return d.GetPages().ToArray();
    }
    /// <summary>
    /// Counts non-overlapping matches by the length removed: "abab" with "ab" gives (4 - 0) / 2 =
    /// 2.
    /// </summary>
    static int Count(string text, string part) { return (text.Length - text.Replace(part, "").Length) / part.Length; }

    [Fact]
    public void StartShowsWindowWithBothGroupsAndGoButton() {
        Assert.Equal("PDF 加页码水印 - 绿色工具箱", form.Text);
        Assert.NotNull(Find<GroupBox>(form, g => g.Text == "页码"));
        Assert.NotNull(Find<GroupBox>(form, g => g.Text.StartsWith("文字水印")));
        Assert.NotNull(Find<Button>(form, b => b.Text == "开始处理"));
    }

    [Fact]
    public void DropKeepsExistingPdfsAndSummarises() {
        string a = MakePdf("a.pdf", 3), txt = Path.Combine(dir, "n.txt"), bad = Path.Combine(dir, "bad.pdf");
        File.WriteAllText(txt, "x"); File.WriteAllText(bad, "not a pdf");
        // The text file and the missing path are dropped from the list, leaving a.pdf alone.
        form.Drop(a, txt, Path.Combine(dir, "gone.pdf"));
        // Size uses at most one decimal: 1536 bytes gives "1.5".
        Assert.Equal(a + "  （3 页，" + (new FileInfo(a).Length / 1024.0).ToString("0.#") + " KB）", Box);
        // An unreadable PDF counts 0 pages but stays in the list.
        form.Drop(a, bad);
        Assert.Equal("已选 2 个 PDF，共 3 页", Box);
        form.Drop(txt);
        Assert.Equal("", Box);
    }

    [Fact]
    public void FormatPresetFillsTemplateAndOnlyCustomEdits() {
        ComboBox fmt = Find<ComboBox>(form, c => c.Items.Contains("{page} / {total}"));
        TextBox tpl = Find<TextBox>(form, t => t.Text.Contains("{page}"));
        // Picking a preset fills the template and locks the box; index 5 unlocks it.
        fmt.SelectedIndex = 2;
        Assert.Equal("- {page} -", tpl.Text);
        Assert.False(tpl.Enabled);
        fmt.SelectedIndex = 5;
        Assert.True(tpl.Enabled);
    }

    [Fact]
    public void InputChecksWriteNothing() {
        Go(DialogResult.No);
        Assert.Equal("先选择一个 PDF（也可以直接把文件拖进窗口）。", Status);
        form.Drop(MakePdf("a.pdf", 1));
        // Watermark text of only spaces counts as empty.
        form.SetForTest(0, false, 1, "{page}", true, "  ", false, true);
        Go(DialogResult.No);
        Assert.Equal("启用了水印但没填水印文字。", Status);
        // Only a.pdf remains, so neither refused run wrote output.
        Assert.Single(Directory.GetFiles(dir));
    }

    [Fact]
    public void BatchWritesBesideOriginalAndYesShowsItInExplorer() {
        string a = MakePdf("a.pdf", 2), bin = Path.Combine(dir, "bin"), seen = Path.Combine(dir, "seen");
        byte[] before = File.ReadAllBytes(a);
        Directory.CreateDirectory(bin);
        // A fake explorer.exe, found first on PATH, writes its first argument to the seen file.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > " + seen + "\n");
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        form.Drop(a);
        Go(DialogResult.No);
        Assert.Equal("全部完成：1 个文件，结果在同目录。", Status);
        Assert.True(File.Exists(Path.Combine(dir, "a_已标注.pdf")));
        Go(DialogResult.Yes);
        // The second run does not overwrite the first output but adds a (2) suffix.
        string second = Path.Combine(dir, "a_已标注(2).pdf");
        Assert.True(File.Exists(second));
        Assert.Equal(before, File.ReadAllBytes(a));
        // The viewer runs as a separate process, so this polls for up to 50 × 100 ms.
        for (int i = 0; i < 50 && !File.Exists(seen); i++) System.Threading.Thread.Sleep(100);
        Assert.Equal("/select," + second, File.ReadAllText(seen).Trim());
    }

    [Fact]
    public void BatchReportsFailedFileAndGoesOn() {
        string bad = Path.Combine(dir, "bad.pdf");
        File.WriteAllText(bad, "not a pdf");
        string next = MakePdf("next.pdf", 1);
        form.Drop(bad, MakePdf("good.pdf", 1));
        // A new drop while the batch runs reaches the form through its DoEvents; the batch keeps
        // its own files and the new choice waits for the next run.
        form.BeginInvoke((Action)(() => form.Drop(next)));
        Go(DialogResult.No);
        Assert.StartsWith("完成 1/2。失败：bad.pdf：", Status);
        Assert.False(File.Exists(Path.Combine(dir, "bad_已标注.pdf")));
        Assert.True(File.Exists(Path.Combine(dir, "good_已标注.pdf")));
        Assert.StartsWith(next, Box);
        Assert.True(Find<Button>(form, b => b.Text == "开始处理").Enabled);
    }

    [Fact]
    public void StampNumbersEveryPageAtBottomCentre() {
        Page[] pages = Stamp(MakePdf("a.pdf", 3));
        for (int i = 0; i < 3; i++) {
            Assert.Equal("第 " + (i + 1) + " 页 / 共 3 页", pages[i].Text);
            Letter[] l = pages[i].Letters.ToArray();
            // The first and last glyphs must be centred within 5 points of mid-page, with the
            // bottom 20 to 50 points up.
            Assert.InRange((l.First().GlyphRectangle.Left + l.Last().GlyphRectangle.Right) / 2, pages[i].Width / 2 - 5, pages[i].Width / 2 + 5);
            Assert.InRange(l[0].GlyphRectangle.Bottom, 20, 50);
        }
    }

    [Fact]
    public void StartNumberSkipFirstAndTemplateRules() {
        string a = MakePdf("a.pdf", 3);
        // Pages are numbered start + index (5, 6, 7) and the total is start + pages - 1 = 7; with
        // skipFirst the first page stays blank but still uses number 5.
        Page[] pages = Stamp(a, skipFirst: true, start: 5, tpl: "{page} / {total}");
        Assert.Equal(new[] { "", "6 / 7", "7 / 7" }, pages.Select(p => p.Text));
        // A template without {page} gets the number appended.
        Assert.Equal("共 3 页 2", Stamp(a, tpl: "共 {total} 页")[1].Text);
    }

    [Fact]
    public void HeaderRightLandsAtTopRight() {
        Page p = Stamp(MakePdf("a.pdf", 1), pos: 4)[0];
        // Header-right puts the last glyph's right edge 34 to 40 points inside the page's right
        // edge.
        Assert.InRange(p.Letters.Last().GlyphRectangle.Right, p.Width - 40, p.Width - 34);
        Assert.True(p.Letters[0].GlyphRectangle.Bottom > p.Height - 50);
    }

    [Fact]
    public void WatermarkOnEveryPageTiledOrOnce() {
        string a = MakePdf("a.pdf", 2);
        Assert.All(Stamp(a, wm: true, wmText: "内部资料", tiled: true), p => Assert.True(Count(p.Text, "内部资料") > 4));
        Assert.All(Stamp(a, wm: true, wmText: "内部资料"), p => Assert.Equal(1, Count(p.Text, "内部资料")));
        // StampForTest applies no input check, so blank text with the watermark on just adds no
        // watermark.
        Assert.All(Stamp(a, wm: true, wmText: "  ", tpl: "{page}"), p => Assert.DoesNotContain("内部资料", p.Text));
    }

    [Fact]
    public void PdfWithNoPagesIsRefused() {
        string p = Path.Combine(dir, "empty.pdf");
        // Builds a minimal PDF by hand: a catalog, an empty page tree and an xref of the recorded
        // offsets; the content is all ASCII, so string length equals byte offset.
        string[] objs = { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [] /Count 0 >>" };
        StringBuilder s = new StringBuilder("%PDF-1.4\n");
        int[] at = new int[objs.Length];
        for (int i = 0; i < objs.Length; i++) { at[i] = s.Length; s.Append((i + 1) + " 0 obj " + objs[i] + " endobj\n"); }
        int xref = s.Length;
        s.Append("xref\n0 3\n0000000000 65535 f \n");
        foreach (int o in at) s.Append(o.ToString("D10") + " 00000 n \n");
        s.Append("trailer << /Size 3 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        File.WriteAllText(p, s.ToString());
        Exception e = Assert.ThrowsAny<Exception>(() => form.StampForTest(p, Path.Combine(dir, "o.pdf")));
        Assert.Equal("这个 PDF 没有页面", e.Message);
    }
}
