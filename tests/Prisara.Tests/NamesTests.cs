using Prisara.Core.Names;

namespace Prisara.Tests;

public class NamesTests
{
    [Fact]
    public void OmniboxInputIsClassifiedIntoItsLane()
    {
        // The host is lowercased and a trailing slash is added. Surrounding spaces are trimmed,
        // and a bare .rss host gets the jttp scheme.
        Assert.Equal(new NavigationTarget(InputLane.Jttp, "jttp://pinwheel.custom/"), InputClassifier.Classify("jttp://Pinwheel.custom"));
        Assert.Equal(new NavigationTarget(InputLane.Jttp, "jttp://news.rss/today"), InputClassifier.Classify(" news.rss/today "));
        Assert.Equal(new NavigationTarget(InputLane.OpenWeb, "https://example.org/a?b=1"), InputClassifier.Classify("https://example.org/a?b=1"));
        Assert.Equal(InputLane.Search, InputClassifier.Classify("quiet svg sites").Lane);
        // A partial name like "pinwh" goes to search rather than to a site.
        Assert.Equal(InputLane.Search, InputClassifier.Classify("pinwh").Lane);

        // A three-label jttp host is invalid and must carry a reason to show.
        var bad = InputClassifier.Classify("jttp://a.b.c/");
        Assert.Equal(InputLane.Invalid, bad.Lane);
        Assert.False(string.IsNullOrEmpty(bad.Reason));
    }
}
