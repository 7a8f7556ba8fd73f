/*
 * Keeps one ClientConfig in memory, loaded from config.json in the data directory when the store
 * is constructed. Every change goes through Update, which mutates Current under a lock and then
 * saves it. Saving writes a .tmp file and moves it over config.json, so an interrupted write
 * leaves the earlier file in place. If the file is not valid JSON, it is renamed to .invalid and
 * defaults are used instead.
 */
using System.Text.Json;

namespace ECMessenger.Core.Config;

public sealed class ConfigStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path;

    public ClientConfig Current { get; private set; }

    public ConfigStore(string dataDirectory)
    {
        // The directory must exist before Load runs and before any later write to the temporary
        // file.
        Directory.CreateDirectory(dataDirectory);
        _path = Path.Combine(dataDirectory, "config.json");
        Current = Load();
    }

    /// <summary>
    /// A non-empty environment variable takes precedence. An empty or unset one falls back to the
    /// local application data folder.
    /// </summary>
    public static string DefaultDataDirectory() =>
        Environment.GetEnvironmentVariable("ECMESSENGER_CLIENT_HOME") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "eCMessengerClient");

    /// <summary>
    /// Every facility whose license matches, ignoring case, gets the same Subscription instance.
    /// The file is rewritten even when no facility matches.
    /// </summary>
    public void SetSubscription(string license, Subscription subscription) => Update(current =>
    {
        foreach (var facility in current.Facilities.Where(f => f.LicenseId.Equals(license, StringComparison.OrdinalIgnoreCase)))
            facility.Subscription = subscription;
    });

    public void Update(Action<ClientConfig> change)
    {
        lock (_lock)
        {
            // The change and the save both happen inside the same lock, so two concurrent updates
            // cannot interleave their writes.
            change(Current);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(Current, Json));
            File.Move(temporary, _path, overwrite: true);
        }
    }

    private readonly Lock _lock = new();

    private ClientConfig Load()
    {
        if (!File.Exists(_path)) return new ClientConfig();
        // A file containing the JSON literal null also yields defaults. Other read errors, such as
        // IO failures, are not caught here.
        try { return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(_path), Json) ?? new ClientConfig(); }
        catch (JsonException) { File.Move(_path, _path + ".invalid", overwrite: true); return new ClientConfig(); }
    }
}
