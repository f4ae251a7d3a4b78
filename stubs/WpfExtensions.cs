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
        // The program reads every page with ImreadModes.Color, so the Mat is 8-bit BGR.
        if (source.Type() != MatType.CV_8UC3)
            throw new NotSupportedException("Only 8-bit BGR images are supported.");
        int stride = (int)source.Step();
        // BitmapSource.Create copies the buffer, so the Mat may be disposed afterwards.
        return BitmapSource.Create(source.Cols, source.Rows, 96, 96, PixelFormats.Bgr24, null,
            source.Data, stride * source.Rows, stride);
    }
}
