namespace Prisara.Core.Documents;

/// Inputs for a starter site or a regular account site page. HTML/SVG inputs
/// are sealed as author-provided markup and sanitized
/// by the app's shared KML renderer before display.
public sealed class StoryDraft
{
    public string Host { get; set; } = "";
    /// <summary>
    /// Case-insensitive, but Host is not trimmed, so a trailing space makes this false.
    /// </summary>
    public bool IsRss => Host.EndsWith(".rss", StringComparison.OrdinalIgnoreCase);
    public string Headline { get; set; } = "";
    public string Author { get; set; } = "";
    public string Date { get; set; } = "";
    public string Location { get; set; } = "";
    public string Body { get; set; } = "";
    public string[] Tags { get; set; } = [];
    public string? Html { get; set; }
    public string? RssXml { get; set; }
    public string? ImagePath { get; set; }
}
