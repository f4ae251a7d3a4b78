/*
 * Tests the page-processing chain that the scanner uses: skew detection, cropping, splitting,
 * rotation, output-mode conversion, width limiting and PDF export. Each test builds synthetic
 * white pages with OpenCV, feeds them through ImageProcessor in the order the program applies its
 * steps, and checks sizes, angles or pixel values against hand-worked numbers. The export test
 * writes real image files and a PDF to a temporary folder, reads the PDF back with PdfSharp, and
 * deletes the folder in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BookScannerUtility;
using OpenCvSharp;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BookScannerUtility.Tests;

public class ProcessingTests
{
    /// <summary>
    /// Mat's constructor takes rows first, so this helper swaps its arguments into the usual
    /// width-by-height order.
    /// </summary>
    private static Mat WhitePage(int cols, int rows) => new Mat(rows, cols, MatType.CV_8UC3, Scalar.White);

    // Draws black strokes 6 px thick, tilted by angleDeg (clockwise on screen, as OpenCV's rows run
    // down), inside the given area: text lines for horizontal text, columns for vertical text.
    private static void DrawStrokes(Mat page, Rect area, double angleDeg, bool vertical)
    {
        // Turns the angle into a slope, so the end point moves len * t pixels across the line.
        double t = Math.Tan(angleDeg * Math.PI / 180.0);
        // Strokes start a tenth of the way in and repeat every 50 px while they stay 20 px short
        // of the far edge; for an 800 px tall area that gives i = 80, 130, …, 730, which is 14
        // lines.
        for (int i = area.Height / 10; vertical ? i < area.Width - 20 : i < area.Height - 20; i += 50)
        {
            if (vertical)
            {
                int len = area.Height * 7 / 10, x = area.X + i, y = area.Y + area.Height / 10;
                // A positive angle moves the bottom of each column to the left.
                page.Line(new Point(x, y), new Point(x - (int)(len * t), y + len), Scalar.Black, 6);
            }
            else
            {
                int len = area.Width * 7 / 10, x = area.X + area.Width / 10, y = area.Y + i;
                // For a 650 px wide area, len is 455, so a 3 degree tilt drops the line's end 23
                // px.
                page.Line(new Point(x, y), new Point(x + len, y + (int)(len * t)), Scalar.Black, 6);
            }
        }
    }

    [Fact]
    public void AutoDeskew_DetectsEachHalfsTilt_AndRotatingStraightensIt()
    {
        // A spread whose left page leans 3 degrees and right page -2 degrees, as AutoDeskew_Click
        // measures it: crop with the default frame, split, detect per half.
        using var spread = WhitePage(1600, 1000);
        DrawStrokes(spread, new Rect(100, 100, 650, 800), 3, false);
        DrawStrokes(spread, new Rect(850, 100, 650, 800), -2, false);
        var page = new PageSettings { Direction = TextDirection.Horizontal };
        using var cropped = ImageProcessor.CropImage(spread, page.CropLeft, page.CropTop, page.CropRight, page.CropBottom);
        var (left, right) = ImageProcessor.SplitImage(cropped, page.SplitRatio);
        double leftAngle = ImageProcessor.DetectSkewAngleEnhanced(left, page.Direction);
        // The left half's angle is kept so that it can be undone below.
        Assert.InRange(leftAngle, 2.6, 3.4);
        Assert.InRange(ImageProcessor.DetectSkewAngleEnhanced(right, page.Direction), -2.4, -1.6);

        using var straightened = ImageProcessor.RotateImage(left, leftAngle);
        // A residue of under 0.4 degrees shows that RotateImage turns by the detected angle's own
        // sign convention.
        Assert.InRange(ImageProcessor.DetectSkewAngleEnhanced(straightened, page.Direction), -0.4, 0.4);
        // The halves from SplitImage are not under using, so they are disposed by hand.
        left.Dispose(); right.Dispose();

        using var columns = WhitePage(800, 1000);
        DrawStrokes(columns, new Rect(50, 50, 700, 900), 2, true);
        Assert.InRange(ImageProcessor.DetectSkewAngleEnhanced(columns, TextDirection.Vertical), 1.6, 2.4);

        using var blank = WhitePage(800, 1000);
        // A page with no strokes gives exactly zero, not a noisy estimate.
        Assert.Equal(0.0, ImageProcessor.DetectSkewAngleEnhanced(blank, TextDirection.Horizontal));
    }

    [Fact]
    public void CropAndSplit_TruncateFractions_AndAlwaysKeepAPixel()
    {
        using var source = WhitePage(2000, 1000);
        var defaults = new PageSettings();
        using var cropped = ImageProcessor.CropImage(source, defaults.CropLeft, defaults.CropTop, defaults.CropRight, defaults.CropBottom);
        // The default fractions trim the 2000x1000 source to 1800x900.
        Assert.Equal(new Size(1800, 900), cropped.Size());

        // Reversed and out-of-range fractions are clamped into the source.
        using var reversed = ImageProcessor.CropImage(source, 0.9, 0.8, 0.1, 0.2);
        // The right edge falls before the left and the bottom before the top, so the result
        // shrinks to a single pixel rather than being empty.
        Assert.Equal(new Size(1, 1), reversed.Size());
        using var outside = ImageProcessor.CropImage(source, -0.5, 1.5, 2.0, 3.0);
        // Left -0.5 and right 2.0 clamp to the full width of 2000, while top 1.5 and bottom 3.0
        // both land past the last row, leaving one row.
        Assert.Equal(new Size(2000, 1), outside.Size());

        var (left, right) = ImageProcessor.SplitImage(cropped, 0.4);
        // 1800 * 0.4 gives 720 columns on the left and the remaining 1080 on the right.
        Assert.Equal((720, 1080), (left.Cols, right.Cols));
        foreach (double ratio in new[] { 0.0, 1.0 })
        {
            var (l, r) = ImageProcessor.SplitImage(cropped, ratio);
            // The extreme ratios still account for every column and leave each half at least one.
            Assert.Equal(1800, l.Cols + r.Cols);
            Assert.True(l.Cols >= 1 && r.Cols >= 1);
            l.Dispose(); r.Dispose();
        }
        left.Dispose(); right.Dispose();
    }

    [Fact]
    public void ExportPdf_WritesEachPageAtItsImageSize_InListOrder()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string spreadPath = Path.Combine(dir, "1.png"), singlePath = Path.Combine(dir, "2.png");
            using (var spread = WhitePage(2000, 1000)) spread.SaveImage(spreadPath);
            using (var single = WhitePage(1000, 1000)) single.SaveImage(singlePath);
            var pages = new List<PageSettings>
            {
                new() { FilePath = spreadPath, SplitRatio = 0.4, LeftPageAngle = 1.5, RightPageAngle = -0.7 },
                new() { FilePath = singlePath, IsSinglePage = true, LeftPageAngle = 2 },
            };

            // ExportPdf_Click's chain, right to left, grayscale, width limit 1000, quality 85, 150 DPI.
            var images = new List<string>();
            foreach (var page in pages)
            {
                using var src = Cv2.ImRead(page.FilePath, ImreadModes.Color);
                using var cropped = ImageProcessor.CropImage(src, page.CropLeft, page.CropTop, page.CropRight, page.CropBottom);
                var halves = new List<(Mat Half, double Angle, string Tag)>();
                // The clone gives the single page its own Mat, so the Dispose call below treats it
                // like a split half and leaves cropped to its using.
                if (page.IsSinglePage) halves.Add((cropped.Clone(), page.LeftPageAngle, "S"));
                else
                {
                    var (left, right) = ImageProcessor.SplitImage(cropped, page.SplitRatio);
                    // The right half is queued before the left, which is the right-to-left reading
                    // order.
                    halves.Add((right, page.RightPageAngle, "R"));
                    halves.Add((left, page.LeftPageAngle, "L"));
                }
                foreach (var (half, angle, tag) in halves)
                {
                    using var rotated = ImageProcessor.RotateImage(half, angle);
                    using var processed = ImageProcessor.ApplyOutputMode(rotated, OutputMode.Grayscale);
                    // Only the 1080 px right half is wider than 1000; its height scales from 900
                    // to 833.
                    using var resized = ImageProcessor.ResizeToWidth(processed, 1000);
                    string path = Path.Combine(dir, Guid.NewGuid() + "_" + tag + ".jpg");
                    resized.SaveImage(path, new[] { (int)ImwriteFlags.JpegQuality, 85 });
                    images.Add(path);
                    half.Dispose();
                }
            }
            // The missing file sits between the two halves; the expected list of three sizes shows
            // that it adds no page.
            images.Insert(1, Path.Combine(dir, "missing.jpg"));

            string pdfPath = Path.Combine(dir, "out.pdf");
            PdfGenerator.CreatePdfFromImages(images, pdfPath, 150);

            // The 1800x900 crop splits into 720 (left) and 1080 (right, shrunk to 1000x833); the
            // single page crops to 900x900. Points are pixels / 150 * 72.
            using var pdf = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import);
            var sizes = new List<(double, double)>();
            // Sizes are rounded to two places so that floating-point point values compare exactly.
            foreach (PdfPage p in pdf.Pages) sizes.Add((Math.Round(p.Width.Point, 2), Math.Round(p.Height.Point, 2)));
            // The rotated halves keep their pixel size, so 720x900 becomes 345.6x432 points.
            Assert.Equal(new List<(double, double)> { (480, 399.84), (345.6, 432), (432, 432) }, sizes);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void OutputModeAndWidth_ConvertAndOnlyShrink()
    {
        using var page = WhitePage(600, 400);
        DrawStrokes(page, new Rect(0, 0, 600, 400), 0, false);
        // A thickness of -1 fills the 100x100 square.
        page.Rectangle(new Rect(0, 0, 100, 100), new Scalar(40, 90, 200), -1);

        using var gray = ImageProcessor.ApplyOutputMode(page, OutputMode.Grayscale);
        // The BGR (40, 90, 200) square keeps its luminance, 0.114 * 40 + 0.587 * 90 + 0.299 * 200.
        Assert.Equal((1, page.Size(), (byte)117), (gray.Channels(), gray.Size(), gray.At<byte>(50, 50)));
        using var binary = ImageProcessor.ApplyOutputMode(page, OutputMode.Binarize);
        using var notBinary = new Mat();
        // Any pixel strictly between 1 and 254 is marked, so zero marks means the output holds
        // only 0 and 255.
        Cv2.InRange(binary, new Scalar(1), new Scalar(254), notBinary);
        Assert.Equal(0, Cv2.CountNonZero(notBinary));
        using var color = ImageProcessor.ApplyOutputMode(page, OutputMode.Color);
        using var diff = new Mat();
        Cv2.Absdiff(page, color, diff);
        Assert.Equal(3, color.Channels());
        // Reshape(1) folds the three channels into one, because CountNonZero counts single-channel
        // data.
        Assert.Equal(0, Cv2.CountNonZero(diff.Reshape(1)));

        using var shrunk = ImageProcessor.ResizeToWidth(page, 300);
        // Halving the width to 300 also halves the height to 200.
        Assert.Equal(new Size(300, 200), shrunk.Size());
        using var kept = ImageProcessor.ResizeToWidth(page, 1200);
        // A limit wider than the image leaves it unchanged, because ResizeToWidth never enlarges.
        Assert.Equal(page.Size(), kept.Size());
    }
}
