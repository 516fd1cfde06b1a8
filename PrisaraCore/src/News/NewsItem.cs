using Prisara.Core.Util;

namespace Prisara.Core.News;

/// <summary>
/// One entry for the dashboard. Two kinds (<see cref="Kind"/>): the daemon's own activity
/// (Kind "activity", Host empty, Source = e.g. "publish:foo.kcft" or another published
/// host), and service-authored dispatches fetched from the configured news URL(s) (Kind "notice" or
/// "site").
/// </summary>
public sealed class NewsItem
{
    public string Id { get; set; } = "";
    /// <summary>Who announced it -- a configured [news] feed name, or "daemon".</summary>
    public string Source { get; set; } = "";
    /// <summary>
    /// <c>notice</c> (maintenance / update), <c>site</c> (network addition), <c>story</c>, or <c>activity</c>.
    /// </summary>
    public string Kind { get; set; } = "site";
    /// <summary>The site host this item names, when it names one; empty otherwise.</summary>
    public string Host { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>The body text: whole lines separated by '\n', rendered as listed bullets.</summary>
    public string Summary { get; set; } = "";
    public string Link { get; set; } = "";
    /// <summary>Unix seconds; 0 when the announcement carries no date.</summary>
    public long PublishedUtc { get; set; }

    /// <summary>Local time; an announcement without a date sorts to the bottom as MinValue.</summary>
    public DateTimeOffset Published => PublishedUtc <= 0
        ? DateTimeOffset.MinValue
        : DateTimeOffset.FromUnixTimeSeconds(PublishedUtc).ToLocalTime();

    /// <summary>
    /// A site addition or a story. An activity row is never one, even if its Host happens to be set.
    /// </summary>
    public bool IsSiteAddition => Kind is "site" or "story";

    /// <summary>
    /// A "story" is a one-time news item (Kind "story") -- rendered as an article: the extra fields below shape that
    /// reading. All of them are optional; an item without any of them renders the way an ordinary notice or site
    /// addition always has.
    /// </summary>
    public bool IsStory => string.Equals(Kind, "story", StringComparison.Ordinal);

    /// <summary>A story's byline.</summary>
    public string Author { get; set; } = "";

    /// <summary>Exact date string as authored, e.g. "2025-10-08", "October 2025" or "Oct 3".</summary>
    public string StoryDate { get; set; } = "";

    /// <summary>Optional location line, e.g. "North America", rendered beneath the byline.</summary>
    public string Location { get; set; } = "";

    /// <summary>Optional category/label chips, rendered above the body as plain monospace text.
    /// Empty by default.</summary>
    public string[] Tags { get; set; } = Array.Empty<string>();
}
