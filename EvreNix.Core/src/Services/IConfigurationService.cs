using EvreNix.Core.Models;

namespace EvreNix.Core.Services;

public interface IConfigurationService
{
    Task<LegacyWatchdogConfig?> ReadLegacyConfigAsync(string path, CancellationToken cancellationToken = default);
}
