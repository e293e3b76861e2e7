using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace Ponto.Kiosk.Services;

/// <summary>Captura a webcam e emite frames para o WPF. Mantém o último frame disponível.</summary>
public sealed class CameraService : IDisposable
{
    private VideoCapture? _cap;
    private readonly object _lock = new();
    private Mat? _last;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    public event Action<BitmapSource>? FrameReady;
    /// <summary>Populated when opening the camera device threw an exception.</summary>
    public string? StartupError { get; private set; }

    /// <summary>
    /// Returns false when the device cannot be opened; StartupError is set only when opening threw.
    /// </summary>
    public bool Start(int index)
    {
        try
        {
            _last = new Mat();
            _cap = new VideoCapture(index, VideoCaptureAPIs.ANY);
            if (!_cap.IsOpened())
            {
                _cap.Dispose();
                _cap = null;
                _last.Dispose();
                _last = null;
                return false;
            }
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Frames are read on a background thread; FrameReady is raised off the UI thread, so
            // handlers must marshal themselves.
            _loop = Task.Run(() =>
            {
                using var frame = new Mat();
                while (!ct.IsCancellationRequested)
                {
                    if (_cap.Read(frame) && !frame.Empty())
                    {
                        lock (_lock)
                        {
                            // Copy under the lock so CaptureJpeg never encodes a half-written
                            // frame.
                            if (_last is not null) frame.CopyTo(_last);
                        }
                        var bmp = BitmapSourceConverter.ToBitmapSource(frame);
                        // Frozen so the bitmap can cross to the UI thread.
                        bmp.Freeze();
                        FrameReady?.Invoke(bmp);
                    }
                    Thread.Sleep(33); // ~30 fps
                }
            }, ct);
            return true;
        }
        catch (Exception ex)
        {
            StartupError = ex.GetBaseException().Message;
            _cap?.Dispose();
            _cap = null;
            _last?.Dispose();
            _last = null;
            return false;
        }
    }

    /// <summary>Último frame como JPEG, reduzido a 320px para o envio no ponto.</summary>
    public byte[]? CaptureJpeg()
    {
        lock (_lock)
        {
            if (_last is null || _last.Empty()) return null;
            using Mat resized = new();
            // Width scaled to 320 keeping aspect ratio: a 640x480 frame gives ratio 0.5 and a
            // 320x240 image.
            double ratio = 320.0 / _last.Width;
            Cv2.Resize(_last, resized, new Size(320, (int)(_last.Height * ratio)));
            Cv2.ImEncode(".jpg", resized, out byte[] bytes, [(int)ImwriteFlags.JpegQuality, 70]);
            return bytes;
        }
    }

    public void Dispose()
    {
        // Cancelling stops the loop only at its next check, so it is waited for before the device
        // is freed; Dispose then frees _last under the lock so no capture reads it mid-release.
        _cts?.Cancel();
        try { _loop?.Wait(); } catch (AggregateException) { }
        _cap?.Dispose();
        lock (_lock) { _last?.Dispose(); _last = null; }
    }
}
