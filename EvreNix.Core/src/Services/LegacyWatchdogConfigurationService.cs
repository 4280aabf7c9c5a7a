/*
 * Reads a legacy watchdog JSON file into a LegacyWatchdogConfig. It returns null when the file is
 * absent or its JSON is the literal null. Private DTOs with nullable members take in the parsed
 * data, and the read method then maps them onto the immutable records.
 */
using System.Text.Json;
using EvreNix.Core.Models;

namespace EvreNix.Core.Services;

public sealed class LegacyWatchdogConfigurationService : IConfigurationService
{
    /// <summary>
    /// Case-insensitive matching lets keys such as "apps" or "APPS" bind to the DTO properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public async Task<LegacyWatchdogConfig?> ReadLegacyConfigAsync(string path, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        await using var stream = File.OpenRead(path);
        var dto = await JsonSerializer.DeserializeAsync<LegacyConfigDto>(stream, Options, cancellationToken);
        if (dto is null)
        {
            return null;
        }

        // A missing Apps array yields an empty array, and missing AppId or FriendlyName values
        // become empty strings.
        var apps = dto.Apps?.Select(app => new LegacyWatchdogApp(
            app.AppId ?? string.Empty,
            app.FriendlyName ?? string.Empty,
            app.ExePath)).ToArray() ?? Array.Empty<LegacyWatchdogApp>();

        return new LegacyWatchdogConfig(apps, dto.AutoStartWithWindows, dto.DelayedStartAfterBoot);
    }

    private sealed class LegacyConfigDto
    {
        public List<LegacyAppDto>? Apps { get; set; }
        public bool AutoStartWithWindows { get; set; }
        public bool DelayedStartAfterBoot { get; set; }
    }

    private sealed class LegacyAppDto
    {
        public string? AppId { get; set; }
        public string? FriendlyName { get; set; }
        public string? ExePath { get; set; }
    }
}
