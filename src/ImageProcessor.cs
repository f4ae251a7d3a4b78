/*
 * Scanned book images are processed with OpenCV here: rotation about the image center with a white
 * fill, cropping by fractional edges, splitting into left and right pages, shrinking to a maximum
 * width, and conversion to color, gray or binary output. DetectSkewAngleEnhanced estimates a skew
 * angle in degrees from line segments found along the text direction. Every Mat-returning method
 * gives back a new Mat, even on its no-op paths, so the caller owns and disposes each result apart
 * from the source.
 */
using OpenCvSharp;
using System;

namespace BookScannerUtility;

public static class ImageProcessor
{
    public static Mat RotateImage(Mat source, double angle)
    {
        // Angles under 0.01 degrees skip warping but still clone, so callers can dispose the
        // result without touching the source.
        if (Math.Abs(angle) < 0.01) return source.Clone();
        // The output keeps the source size, so rotated corners fall outside and are cut off, and
        // uncovered areas are filled white.
        Mat rotMat = Cv2.GetRotationMatrix2D(new Point2f(source.Cols / 2f, source.Rows / 2f), angle, 1.0);
        Mat rotated = new Mat();
        Cv2.WarpAffine(source, rotated, rotMat, source.Size(), InterpolationFlags.Linear, BorderTypes.Constant, new Scalar(255, 255, 255));
        rotMat.Dispose();
        return rotated;
    }

    public static Mat CropImage(Mat source, double left, double top, double right, double bottom)
    {
        // Edges are fractions of width and height; for 1000 columns with left 0.05 and right 0.95,
        // x is 50 and w is 900.
        int x = (int)(source.Cols * left);
        int y = (int)(source.Rows * top);
        int w = (int)(source.Cols * right) - x;
        int h = (int)(source.Rows * bottom) - y;

        // Clamping keeps the rectangle inside the image and at least one pixel wide and high, even
        // when fractions are reversed or out of range.
        x = Math.Clamp(x, 0, source.Cols - 1);
        y = Math.Clamp(y, 0, source.Rows - 1);
        w = Math.Clamp(w, 1, source.Cols - x);
        h = Math.Clamp(h, 1, source.Rows - y);

        Rect cropRect = new Rect(x, y, w, h);
        return new Mat(source, cropRect).Clone();
    }

    public static (Mat Left, Mat Right) SplitImage(Mat croppedSource, double splitRatio)
    {
        int splitX = (int)(croppedSource.Cols * splitRatio);
        // Each side keeps at least one column; 1000 columns at ratio 0.5 gives columns 0-499 on
        // the left and 500-999 on the right.
        splitX = Math.Clamp(splitX, 1, croppedSource.Cols - 1);

        Rect leftRect = new Rect(0, 0, splitX, croppedSource.Rows);
        Rect rightRect = new Rect(splitX, 0, croppedSource.Cols - splitX, croppedSource.Rows);

        Mat leftMat = new Mat(croppedSource, leftRect).Clone();
        Mat rightMat = new Mat(croppedSource, rightRect).Clone();

        return (leftMat, rightMat);
    }

    public static Mat ResizeToWidth(Mat source, int maxWidth)
    {
        // Images are never upscaled; narrower ones come back as a clone.
        if (source.Cols <= maxWidth) return source.Clone();
        double ratio = (double)maxWidth / source.Cols;
        // Height scales by the same ratio and is truncated, so 4000x3000 at maxWidth 2000 becomes
        // 2000x1500.
        int newHeight = (int)(source.Rows * ratio);
        Mat resized = new Mat();
        Cv2.Resize(source, resized, new Size(maxWidth, newHeight), 0, 0, InterpolationFlags.Area);
        return resized;
    }

    public static Mat ApplyOutputMode(Mat source, OutputMode mode)
    {
        // Any mode other than Color and Grayscale yields the binarized image; the source must be
        // 3-channel BGR.
        if (mode == OutputMode.Color) return source.Clone();
        Mat gray = new Mat();
        Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
        if (mode == OutputMode.Grayscale) return gray;
        Mat adaptive = new Mat();
        // A pixel becomes 255 when it is above the mean of its 15x15 neighborhood minus 10,
        // otherwise 0.
        Cv2.AdaptiveThreshold(gray, adaptive, 255, AdaptiveThresholdTypes.MeanC, ThresholdTypes.Binary, 15, 10);
        gray.Dispose();
        return adaptive;
    }

    public static double DetectSkewAngleEnhanced(Mat source, TextDirection direction)
    {
        using (Mat gray = new Mat())
        {
            Cv2.CvtColor(source, gray, ColorConversionCodes.BGR2GRAY);
            
            // 1. 물리적 마스킹
            using (Mat inverted = new Mat())
            {
                // Otsu chooses the threshold, and inversion makes ink white so dilation and line
                // detection work on text strokes.
                Cv2.Threshold(gray, inverted, 0, 255, ThresholdTypes.BinaryInv | ThresholdTypes.Otsu);
                
                // 2. 연결 연산: 문서 분석 방향에 맞춰 폭이 좁은 창으로 팽창
                Mat kernel;
                // The kernel is long along the text direction so neighboring strokes merge into
                // long runs that HoughLinesP reports as segments.
                if (direction == TextDirection.Vertical)
                    kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(2, 30)); // 세로만 길게 잘림
                else
                    kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(30, 2)); // 가로만 길게 잘림
                    
                using (Mat closed = new Mat())
                {
                    Cv2.Dilate(inverted, closed, kernel, iterations: 1); // 과팽창 방지를 위해 1회
                    kernel.Dispose();

                    // 3. 선 검출
                    LineSegmentPoint[] lines = Cv2.HoughLinesP(closed, 1, Math.PI / 180, 
                        threshold: 50, minLineLength: 80, maxLineGap: 20);

                    if (lines.Length == 0) return 0.0;

                    double totalAngle = 0;
                    int validCount = 0;

                    foreach (var line in lines)
                    {
                        double dy = line.P2.Y - line.P1.Y;
                        double dx = line.P2.X - line.P1.X;
                        // Atan2 yields -180 to 180 degrees with image y growing downward.
                        double rawAngle = Math.Atan2(dy, dx) * 180.0 / Math.PI;

                        // 4. 문서별 기준선 정규화
                        if (direction == TextDirection.Vertical)
                        {
                            // 세로 쓰기 문서: 런 벡터는 무조건 수직(90도 부근)이어야 함.
                            // 표지 뷰 등에서 갭 픽셀 때문에 각도가 180도 근처로 튀는 현상 방지
                            if (rawAngle < 0) rawAngle += 180.0;
                            
                            // Example: a segment at -88 degrees becomes 92, giving a deviation of
                            // 2 degrees from vertical.
                            double evalAngle = rawAngle - 90.0;
                            if (Math.Abs(evalAngle) < 25.0)
                            {
                                totalAngle += evalAngle;
                                validCount++;
                            }
                        }
                        else // Horizontal
                        {
                            // 가로 쓰기 문서: 런 벡터는 무조건 수평(0도 부근)이어야 함
                            if (Math.Abs(rawAngle) < 25.0)
                            {
                                totalAngle += rawAngle;
                                validCount++;
                            }
                        }
                    }

                    // The mean deviation of segments within 25 degrees is returned; 0.0 means no
                    // usable segment.
                    return validCount > 0 ? (totalAngle / validCount) : 0.0;
                }
            }
        }
    }
}
