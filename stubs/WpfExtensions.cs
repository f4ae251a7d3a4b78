// Stand-in for the OpenCvSharp4.WpfExtensions package, which the package registry here does not
// serve. It holds only the member the program calls: Mat.ToBitmapSource(), used to show the page
// on the preview. It copies the Mat's real pixels into a WPF BitmapSource of the same size.
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class BitmapSourceConverter
{
    public static BitmapSource ToBitmapSource(this Mat source)
    {
        if (source.Depth() != MatType.CV_8U)
            throw new NotSupportedException("Only 8-bit images are supported.");
        PixelFormat format = source.Channels() switch
        {
            1 => PixelFormats.Gray8,
            3 => PixelFormats.Bgr24,
            4 => PixelFormats.Bgra32,
            _ => throw new NotSupportedException("Only 1, 3 or 4 channels are supported.")
        };
        int stride = (int)source.Step();
        // BitmapSource.Create copies the buffer, so the Mat may be disposed afterwards.
        return BitmapSource.Create(source.Cols, source.Rows, 96, 96, format, null,
            source.Data, stride * source.Rows, stride);
    }
}
