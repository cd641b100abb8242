// Stand-in for Plugin.PdfRasterizer: renders every page of a PDF to a PNG with PDFtoImage (PDFium + SkiaSharp),
// at 72 dpi (one pixel per PDF point, as Android's PdfRenderer does), into
// <PHONE_DATA>/cache/PdfRasterizerCache/<pdf name>/page-<n>.png.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using PDFtoImage;
using Xamarin.Essentials;

namespace Plugin.PdfRasterizer
{
    public static class CrossPdfRasterizer
    {
        private static readonly Lazy<IPdfRasterizer> Implementation = new Lazy<IPdfRasterizer>(() => new PhonePdfRasterizer());

        public static IPdfRasterizer Current => Implementation.Value;
    }

    public interface IPdfRasterizer
    {
        string RasterizationCacheDirectory { get; }

        Task<IPdfDocument> RasterizeAsync(string pdfPath, bool cachePngs = true);
    }

    public interface IPdfDocument
    {
        IEnumerable<IPdfPage> Pages { get; }
    }

    public interface IPdfPage
    {
        string Path { get; }
    }

    internal class PhonePdfRasterizer : IPdfRasterizer
    {
        private const int Dpi = 72;

        public string RasterizationCacheDirectory => "PdfRasterizerCache";

        public Task<IPdfDocument> RasterizeAsync(string pdfPath, bool cachePngs = true)
        {
            // The work is done before returning: the app blocks on .Result, so nothing may wait for its thread.
            string folder = Path.Combine(FileSystem.CacheDirectory, RasterizationCacheDirectory,
                Path.GetFileNameWithoutExtension(pdfPath));
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);

            var pages = new List<IPdfPage>();
            using (FileStream pdf = File.OpenRead(pdfPath))
            {
                int count = Conversion.GetPageCount(pdf, true, null);
                for (int i = 0; i < count; i++)
                {
                    pdf.Position = 0;
                    string pngPath = Path.Combine(folder, "page-" + (i + 1) + ".png");
                    Conversion.SavePng(pngPath, pdf, i, true, null, new RenderOptions(Dpi: Dpi));
                    pages.Add(new PdfPage(pngPath));
                }
            }
            return Task.FromResult<IPdfDocument>(new PdfDocument(pages));
        }

        private class PdfDocument : IPdfDocument
        {
            public PdfDocument(IEnumerable<IPdfPage> pages)
            {
                Pages = pages;
            }

            public IEnumerable<IPdfPage> Pages { get; }
        }

        private class PdfPage : IPdfPage
        {
            public PdfPage(string path)
            {
                Path = path;
            }

            public string Path { get; }
        }
    }
}
