// Stand-in for OpenCvSharp4.WpfExtensions, which no registry here serves: the one member the kiosk
// calls, turning an 8-bit, 3-channel BGR camera frame into a WPF BitmapSource.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class BitmapSourceConverter
{
    public static BitmapSource ToBitmapSource(Mat src)
    {
        ArgumentNullException.ThrowIfNull(src);
        if (src.Type() != MatType.CV_8UC3)
            throw new ArgumentException("Only 8-bit, 3-channel BGR frames can be converted.", nameof(src));
        // The stride is the frame's own row step, so padded rows are copied as they lie in memory.
        var stride = (int)src.Step();
        return BitmapSource.Create(src.Width, src.Height, 96, 96, PixelFormats.Bgr24, null,
            src.Data, stride * src.Height, stride);
    }
}
