using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuickShot;

public static class SaveRenderer
{
    /// <summary>
    /// Renders the selection (in canvas DIPs) with its marks at the screenshot's own pixel size,
    /// writes it as a PNG and returns the file's full path. Throws on failure.
    /// </summary>
    public static string Save(BitmapSource bitmap, Rect selection, double canvasWidth, double canvasHeight, IReadOnlyList<AnnotationVisual> visuals, string? saveFolder)
    {
        var scaleX = bitmap.PixelWidth / canvasWidth;
        var scaleY = bitmap.PixelHeight / canvasHeight;
        // The region is snapped to whole screenshot pixels, so each captured pixel is copied as it
        // is rather than resampled between two.
        var left = (int)Math.Round(selection.Left * scaleX);
        var top = (int)Math.Round(selection.Top * scaleY);
        var width = Math.Max(1, (int)Math.Round(selection.Right * scaleX) - left);
        var height = Math.Max(1, (int)Math.Round(selection.Bottom * scaleY) - top);

        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.PushTransform(new TranslateTransform(-left, -top));
            context.PushTransform(new ScaleTransform(scaleX, scaleY));
            context.DrawImage(bitmap, new Rect(0, 0, canvasWidth, canvasHeight));
            foreach (var visual in visuals)
            {
                foreach (var element in visual.Elements)
                {
                    DrawElement(context, element, visual.Offset);
                }
            }
        }

        var output = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        output.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(output));

        var folder = string.IsNullOrWhiteSpace(saveFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Capturo")
            : saveFolder;
        Directory.CreateDirectory(folder);
        var name = $"Screenshot {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        var path = Path.Combine(folder, $"{name}.png");
        for (var suffix = 2; File.Exists(path); suffix++)
        {
            path = Path.Combine(folder, $"{name} ({suffix}).png");
        }

        // CreateNew, so a file that appeared since the check is never overwritten.
        using (var stream = new FileStream(path, FileMode.CreateNew))
        {
            encoder.Save(stream);
        }

        return Path.GetFullPath(path);
    }

    /// <summary>
    /// Draws an element where the user sees it: at its Canvas position (NaN read as 0, as the
    /// overlay's clipping does) plus the visual's move offset, inside its own clip, which the
    /// overlay sets so that it stays on the selection after the move, as on screen.
    /// </summary>
    private static void DrawElement(DrawingContext context, UIElement element, Vector offset)
    {
        var left = Canvas.GetLeft(element);
        var top = Canvas.GetTop(element);
        context.PushTransform(new TranslateTransform(
            (double.IsNaN(left) ? 0 : left) + offset.X,
            (double.IsNaN(top) ? 0 : top) + offset.Y));
        context.PushClip(element.Clip);

        switch (element)
        {
            case System.Windows.Shapes.Shape shape:
                var pen = shape.Stroke is null
                    ? null
                    : new Pen(shape.Stroke, shape.StrokeThickness)
                    {
                        StartLineCap = shape.StrokeStartLineCap,
                        EndLineCap = shape.StrokeEndLineCap,
                        LineJoin = shape.StrokeLineJoin
                    };
                context.DrawGeometry(shape.Fill, pen, shape.RenderedGeometry);
                break;
            case TextBlock textBlock:
                var text = new FormattedText(
                    textBlock.Text,
                    CultureInfo.CurrentUICulture,
                    textBlock.FlowDirection,
                    new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                    textBlock.FontSize,
                    textBlock.Foreground,
                    VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);
                context.DrawText(text, new Point(0, 0));
                break;
        }

        context.Pop();
        context.Pop();
    }
}
