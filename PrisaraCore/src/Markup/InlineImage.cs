namespace Prisara.Core.Markup;

/// <summary>An inline image allowed in a vignette body/card — `&lt;img src="data:"&gt;` in HTML,
/// an `images/&lt;file&gt;` part in OOXML.</summary>
public sealed record InlineImage(string Id, string Mime, byte[] Bytes);
