namespace CydaNex.Services
{
    public static class PDFStyles
    {
        /// <summary>
        /// Must run before any report is built: until then the fonts keep the iTextSharp defaults.
        /// </summary>
        public static void init()
        {
            Title.SetFamily("Helvetica-Bold");
            Title.Size = 28F;
            // Colour is RGB, each 0–255; 0x33 is 51, 0xa0 is 160.
            Title.SetColor(0x0, 0x33, 0xa0);

            Subtitle.SetFamily("Helvetica-Bold");
            Subtitle.Size = 14F;
            Subtitle.SetColor(0x4d, 0xa4, 0xf9);

            Category1.SetFamily("Helvetica-Bold");
            Category1.Size = 14F;
            // Both category styles share this colour and differ only in weight and size.
            Category1.SetColor(0x66, 0xb6, 0xeb);

            Category2.SetFamily("Helvetica");
            Category2.Size = 10F;
            Category2.SetColor(0x66, 0xb6, 0xeb);

            Text.SetFamily("Helvetica");
            Text.Size = 14F;
            Text.SetColor(0, 0, 0);

            Text2.SetFamily("Helvetica");
            Text2.Size = 10F;
            Text2.SetColor(0, 0, 0);

        }

        
        public static iTextSharp.text.Font Title = new iTextSharp.text.Font();
        public static iTextSharp.text.Font Subtitle = new iTextSharp.text.Font();
        public static iTextSharp.text.Font Category1 = new iTextSharp.text.Font();
        public static iTextSharp.text.Font Category2 = new iTextSharp.text.Font();
        public static iTextSharp.text.Font Text = new iTextSharp.text.Font();
        public static iTextSharp.text.Font Text2 = new iTextSharp.text.Font();
    }
}
