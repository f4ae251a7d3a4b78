/*
 * Builds one PDF from a list of image files, one page per image file that exists, with each page
 * sized so the image fills it at the given DPI. Paths that are missing are skipped, and the file
 * is written once, after every path has been processed.
 */
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace BookScannerUtility
{
    public static class PdfGenerator
    {
        public static void CreatePdfFromImages(List<string> tempImagePaths, string outputPdfPath, int dpi)
        {
            using (PdfDocument document = new PdfDocument())
            {
                foreach (string imgPath in tempImagePaths)
                {
                    if (File.Exists(imgPath))
                    {
                        // The page is added before the image is loaded, so if loading fails, the
                        // exception leaves before the save.
                        PdfPage page = document.AddPage();
                        
                        using (XImage img = XImage.FromFile(imgPath))
                        {
                            // ピクセル単位のサイズをDPIに基づきPoint(1/72インチ)に変換
                            // 例: DPIが400の時、4000pxの画像は 4000 / 400 * 72 = 720 pt となる
                            double ptWidth = (double)img.PixelWidth / dpi * 72.0;
                            double ptHeight = (double)img.PixelHeight / dpi * 72.0;

                            page.Width = XUnit.FromPoint(ptWidth);
                            page.Height = XUnit.FromPoint(ptHeight);

                            using (XGraphics gfx = XGraphics.FromPdfPage(page))
                            {
                                // Drawing at the origin at the page's own size covers the page
                                // edge to edge.
                                gfx.DrawImage(img, 0, 0, ptWidth, ptHeight);
                            }
                        }
                    }
                }
                document.Save(outputPdfPath);
            }
        }
    }
}
