// Stand-in, under Mono, for Windows' installed fonts: PDFsharp's GDI+ build looks fonts up
// through gdi32, which Mono lacks, so the font file for a family is found with fontconfig.
using System.Diagnostics;
using PdfSharp.Fonts;

namespace GreenToolbox {
    public class FcFontResolver : IFontResolver {
        // lang=zh-cn keeps the Chinese families on a font that has Chinese glyphs.
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) {
            ProcessStartInfo si = new ProcessStartInfo("fc-match", "-f %{file} \"" + familyName + ":lang=zh-cn\"");
            si.UseShellExecute = false; si.RedirectStandardOutput = true;
            using (Process p = Process.Start(si)) {
                string path = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return path.Length > 0 ? new FontResolverInfo(path) : null;
            }
        }
        // The face name is the file's path, as ResolveTypeface gave it.
        public byte[] GetFont(string faceName) { return System.IO.File.ReadAllBytes(faceName); }
    }
}
