// Stand-in for the licensing service: the update feed of data/updates.json and its build files.
using System.Security.Cryptography;
using System.Text.Json;

namespace AmeisenBotX.Licensing.StandIn;

internal sealed class UpdateFeed
{
    private sealed record BuildSource(string Kind, string Version, string File, string? Notes, DateTime PublishedAt);

    private sealed record FeedSource(string Channel, string MinClient, string MinDll, int MinEngine, List<BuildSource> Builds);

    private readonly FeedSource source;
    private readonly Dictionary<Guid, (UpdateEntry Entry, byte[] Bytes)> builds = [];

    public UpdateFeed(string dataFolder)
    {
        source = JsonSerializer.Deserialize<FeedSource>(File.ReadAllBytes(Path.Combine(dataFolder, "updates.json")), ApiInfo.Json)!;
        foreach (BuildSource b in source.Builds)
        {
            byte[] bytes = File.ReadAllBytes(Path.Combine(dataFolder, b.File));
            byte[] sha = SHA256.HashData(bytes);
            // The id comes from the file's hash, so the same file keeps its id across starts.
            var id = new Guid(sha.AsSpan(0, 16));
            builds[id] = (new UpdateEntry(id, b.Kind, b.Version, source.Channel, Convert.ToHexString(sha).ToLowerInvariant(),
                bytes.Length, Path.GetFileName(b.File), b.Notes, b.PublishedAt, HasFile: true), bytes);
        }
    }

    public string Channel => source.Channel;

    public byte[]? FileOf(Guid buildId) => builds.TryGetValue(buildId, out var b) ? b.Bytes : null;

    public VersionResponse Version(string? client, string? dll, int engine)
    {
        bool compatible = AtLeast(client, source.MinClient) && AtLeast(dll, source.MinDll) && engine >= source.MinEngine;
        return new VersionResponse(1, compatible, source.MinClient, source.MinDll, source.MinEngine,
            Info(Latest(BuildKinds.Client)), Info(Latest(BuildKinds.Dll)));
    }

    public UpdateManifestPayload Manifest(DateTime now) =>
        new(1, source.Channel, now, now.AddHours(1), source.MinClient, source.MinDll, source.MinEngine,
            Latest(BuildKinds.Client), Latest(BuildKinds.Dll));

    private UpdateEntry Latest(string kind) =>
        builds.Values.Select(b => b.Entry).Where(e => e.Kind == kind).MaxBy(e => System.Version.Parse(e.Version))!;

    private static BuildInfo Info(UpdateEntry e) => new(e.Kind, e.Version, e.Channel, e.Sha256, e.Notes ?? string.Empty, e.PublishedAt);

    private static bool AtLeast(string? version, string minimum) =>
        System.Version.TryParse(version, out Version? v) && v >= System.Version.Parse(minimum);
}
