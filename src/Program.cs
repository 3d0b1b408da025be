using System;
using System.Windows.Forms;

namespace GreenToolbox {
    static class Program {
        [STAThread]
        static void Main() {
            // Mono has no gdi32 for PDFsharp to find installed fonts with.
            if (Type.GetType("Mono.Runtime") != null) PdfSharp.Fonts.GlobalFontSettings.FontResolver = new FcFontResolver();
            Application.Run(new PdfStampForm());
        }
    }
}
