using SkiaSharp;

namespace Prisara.Browser;

/// Sealed-view fallback: the body is rendered by OUR code onto a bitmap. No DOM, no event
/// handlers, no JavaScript, no remote references, and not a single glyph is selectable or
/// copyable text — getting the words out takes OCR.
static class MailBodyImage
{
    const int Width = 720;
    const int Padding = 26;
    /// <summary>
    /// 720 - 2 * 26 = 668 pixels available for each text line.
    /// </summary>
    const int MaxTextWidth = Width - Padding * 2;
    const int LineHeight = 18;

    /// One self-contained page of an image-sealed body, as PNG bytes.
    public static byte[] RenderPage(string subject, string pageText, int pageIndex, int pageCount)
    {
        using var baseTypeface = SKTypeface.FromFamilyName("Segoe UI") ?? SKTypeface.Default;
        using var body = new SKFont(baseTypeface, 13f);
        // 18 / 1.8 = 10-point font for the banner and footer.
        using var small = new SKFont(baseTypeface, LineHeight / 1.8f);
        using var textPaint = new SKPaint { Color = SKColor.Parse("#eaf6ff"), IsAntialias = true };
        using var mutedPaint = new SKPaint { Color = SKColor.Parse("#8fa8bd"), IsAntialias = true };
        using var warnPaint = new SKPaint { Color = SKColor.Parse("#f2cc60"), IsAntialias = true };

        var lines = Wrap(pageText, body);
        var subjectLines = Wrap(subject, body);
        // Example: 2 subject lines and 10 body lines give 26 + 18 + 40 + 12 + 180 + 44 = 320
        // pixels, which keeps the last line's baseline 30 pixels above the bottom.
        int height = Padding + 18 + subjectLines.Count * 20 + 12
                   + lines.Count * LineHeight + 44;  // footer band
        // Height is capped at 1600, so lines past the cap are dropped by the draw loop; callers
        // must split long bodies into pages.
        height = Math.Clamp(height, 220, 1600);

        using var bitmap = new SKBitmap(Width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColor.Parse("#0b131c"));

        float y = Padding + 12;
        canvas.DrawText("KICKLMAIL · EYES ONLY", Padding, y, SKTextAlign.Left, small, warnPaint);
        y += 20;
        foreach (var line in subjectLines) { canvas.DrawText(line, Padding, y, SKTextAlign.Left, body, textPaint); y += 20; }

        y += 10;
        using var rulePaint = new SKPaint { Color = SKColor.Parse("#26374a"), StrokeWidth = 1f };
        canvas.DrawLine(Padding, y, Width - Padding, y, rulePaint);
        y += 20;

        foreach (var line in lines)
        {
            // Keeps body text out of the footer band in the bottom 30 pixels.
            if (y > height - 30) break;
            canvas.DrawText(line, Padding, y, SKTextAlign.Left, body, textPaint);
            y += LineHeight;
        }

        var pageLabel = $"page {pageIndex + 1} / {pageCount}";
        canvas.DrawText(pageLabel, Width - Padding - small.MeasureText(pageLabel), height - 14, SKTextAlign.Left, small, mutedPaint);
        canvas.DrawText("sealed image · not selectable text", Padding, height - 14, SKTextAlign.Left, small, mutedPaint);

        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }

    static List<string> Wrap(string text, SKFont font)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (paragraph.Length == 0) { lines.Add(""); continue; }
            var current = "";
            // Runs of spaces collapse; other whitespace such as tabs stays inside words.
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                // A word wider than the line still goes on a line by itself and overflows instead
                // of being split.
                if (font.MeasureText(candidate) <= MaxTextWidth || current.Length == 0) current = candidate;
                else { lines.Add(current); current = word; }
            }
            if (current.Length > 0) lines.Add(current);
        }
        // Empty input still returns one blank line.
        if (lines.Count == 0) lines.Add("");
        return lines;
    }
}
