/*
 * Contract for a page surface: a name, whether JavaScript runs, the policy string it declares,
 * yes/no checks for schemes, navigations and subresources, and turning an HTML fragment into a
 * styled Avalonia control.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Prisara.Browser;

interface IWebSurfaceEngine
{
    string Name { get; }
    bool JavaScriptEnabled { get; }
    string ContentSecurityPolicy { get; }
    bool IsSecureScheme(string scheme);
    bool AllowsTopLevelNavigation(string address);
    bool AllowsSubresource(string reference);
    Control RenderInlineFragment(string html, IBrush text, IBrush muted, IBrush accent,
        FontFamily body, FontFamily mono, double size,
        IReadOnlyDictionary<string, HtmlBlockView.UnlockedVisual>? visuals = null,
        Action<IReadOnlyList<string>>? unlock = null);
}
