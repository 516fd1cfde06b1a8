/*
 * Loads and saves MirrorState as indented JSON at the path DataPaths gives.
 */
using System.Text.Json;
using Prisara.Core.Util;

namespace Prisara.Core.Registry;

public static class RegistryStateStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static MirrorState Load(DataPaths paths)
    {
        if (!File.Exists(paths.RegistryState)) return new MirrorState();
        var state = JsonSerializer.Deserialize<MirrorState>(File.ReadAllText(paths.RegistryState)) ?? new MirrorState();
        // Deserialized dictionaries use the default case-sensitive comparer, so Pins is rebuilt to
        // match names ignoring case. Names in the file that differ only in case make this
        // constructor throw.
        state.Pins = new Dictionary<string, RegistryPin>(state.Pins, StringComparer.OrdinalIgnoreCase);
        return state;
    }

    public static void Save(DataPaths paths, MirrorState state)
    {
        paths.Ensure();
        File.WriteAllText(paths.RegistryState, JsonSerializer.Serialize(state, Json));
    }
}
