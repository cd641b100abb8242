/*
 * Holds six shared iTextSharp fonts as static fields. They start as default fonts and get their
 * family, size and color only when Init runs, so Init must be called before the fonts are used in
 * a document.
 */
using OxyPlot;
using iTextSharp.text;

namespace CydaNex.Services
{
    public static class PdfStyles
    {
        public static Font Title = new Font();
        public static Font Subtitle = new Font();
        public static Font Category1 = new Font();
        public static Font Category2 = new Font();
        public static Font Text = new Font();
        public static Font Text2 = new Font();

        public static void Init()
        {
            Title.SetFamily("Helvetica-Bold");
            Title.Size = 28f;
            Title.SetColor(0, 0x33, 0xa0);

            Subtitle.SetFamily("Helvetica-Bold");
            Subtitle.Size = 14f;
            // This color matches EmailGraph.normalBar (77, 164, 249), so subtitles share the
            // chart's bar color.
            Subtitle.SetColor(77, 164, 249);    

            Category1.SetFamily("Helvetica-Bold");
            Category1.Size = 14f;
            Category1.SetColor(102, 182, 235);

            Category2.SetFamily("Helvetica");
            Category2.Size = 10f;
            Category2.SetColor(102, 182, 235);

            Text.SetFamily("Helvetica");
            Text.Size = 14f;
            Text.SetColor(0, 0, 0); 

            Text2.SetFamily("Helvetica");
            Text2.Size = 10f;
            Text2.SetColor(0, 0, 0);
        }
    }
}
