/*
 * A script-free surface engine: JavaScript is reported off, the scheme and address checks are
 * handed to SealedSurfacePolicy, and HTML fragments are built into Avalonia controls by
 * HtmlBlockView.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Prisara.Core.Markup;

namespace Prisara.Browser;

sealed class AvaloniaSealedSurfaceEngine : IWebSurfaceEngine
{
    public string Name => "avalonia-static";
    public bool JavaScriptEnabled => false;
    /// <summary>
    /// Every fetch directive is 'none' except img-src, which admits only data: URIs, so any picture
    /// must arrive inline in the markup.
    /// </summary>
    public string ContentSecurityPolicy => "default-src 'none'; script-src 'none'; object-src 'none'; base-uri 'none'; connect-src 'none'; img-src data:; style-src 'none'; font-src 'none'; frame-src 'none'; form-action 'none'; frame-ancestors 'none'";

    public bool IsSecureScheme(string scheme) => SealedSurfacePolicy.IsSecureScheme(scheme);
    public bool AllowsTopLevelNavigation(string address) => SealedSurfacePolicy.AllowsTopLevelNavigation(address);
    public bool AllowsSubresource(string reference) => SealedSurfacePolicy.AllowsSubresource(reference);

    /// <summary>
    /// Arguments pass straight through unchanged; visuals and unlock default to null.
    /// </summary>
    public Control RenderInlineFragment(
        string html,
        IBrush text,
        IBrush muted,
        IBrush accent,
        FontFamily body,
        FontFamily mono,
        double size,
        IReadOnlyDictionary<string, HtmlBlockView.UnlockedVisual>? visuals = null,
        Action<IReadOnlyList<string>>? unlock = null) =>
        HtmlBlockView.Build(html, text, muted, accent, body, mono, size, visuals, unlock);
}
