using System.Text.Json.Nodes;

namespace Prisara.Core.Games;

public sealed partial class GameSharing
{
    /// <summary>
    /// Writes the directory and its cursor where <see cref="LoadCardCache"/> reads them back. It is
    /// a cache: when it cannot be written, the next start walks the registry from the older cursor.
    /// </summary>
    private void SaveCardCache()
    {
        try
        {
            lock (_gate)
            {
                var cards = new JsonArray();
                foreach (var card in _cards.Values) cards.Add(JsonNode.Parse(card.ToJson()));
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, new JsonObject { ["next"] = _cursor, ["cards"] = cards }.ToJsonString());
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
