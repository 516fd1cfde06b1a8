using SkiaSharp;

namespace Prisara.Browser;

/// A chat message leaves as a picture of its text drawn by OUR code, never as the text itself: the
/// room only ever carries images, and nothing in one is selectable or copyable.
static class ChatTextImage
{
    // The chat list shows each image 240 wide, so this draws at twice that for sharp text.
    const int Width = 480;
    const int Padding = 16;
    const int MaxTextWidth = Width - Padding * 2;
    const int LineHeight = 30;

    /// The message (at most 600 characters from the input box) as PNG bytes.
    public static byte[] Render(string text)
    {
        using var typeface = SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default;
        using var font = new SKFont(typeface, 24f);
        using var paint = new SKPaint { Color = SKColor.Parse("#eaf6ff"), IsAntialias = true };

        var lines = Wrap(text, font);
        int height = Padding * 2 + lines.Count * LineHeight;

        using var bitmap = new SKBitmap(Width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColor.Parse("#0f1d2b"));
        // The first baseline sits one font size below the top padding.
        float y = Padding + 24;
        foreach (var line in lines)
        {
            canvas.DrawText(line, Padding, y, SKTextAlign.Left, font, paint);
            y += LineHeight;
        }

        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    static List<string> Wrap(string text, SKFont font)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            var current = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (font.MeasureText(candidate) <= MaxTextWidth) { current = candidate; continue; }
                if (current.Length > 0) lines.Add(current);
                current = word;
                // A word wider than the line (a long link, say) is cut where it stops fitting, since
                // an image cannot scroll sideways.
                while (font.MeasureText(current) > MaxTextWidth)
                {
                    int fit = Math.Max(1, font.BreakText(current, MaxTextWidth));
                    lines.Add(current[..fit]);
                    current = current[fit..];
                }
            }
            lines.Add(current);
        }
        return lines;
    }
}
