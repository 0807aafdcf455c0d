using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace QuickShot;

public sealed record ScreenCaptureResult(BitmapSource Bitmap);

public static class ScreenCapture
{
    /// <summary>
    /// Copies every monitor at its pixel size; the overlay stretches the result over the virtual
    /// screen and maps canvas DIPs to these pixels by the ratio of the sizes.
    /// </summary>
    public static ScreenCaptureResult CaptureVirtualDesktop()
    {
        var bounds = Forms.SystemInformation.VirtualScreen;
        using var bitmap = new Drawing.Bitmap(bounds.Width, bounds.Height);
        using (var graphics = Drawing.Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
        }

        var handle = bitmap.GetHbitmap();
        try
        {
            var source = Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen so it can be shared by the image, the magnifier brush and the renderer.
            source.Freeze();
            return new ScreenCaptureResult(source);
        }
        finally
        {
            // GetHbitmap hands over a GDI object that the garbage collector does not free.
            DeleteObject(handle);
        }
    }

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
