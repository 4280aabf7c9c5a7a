using EvreNix.Core.Models;

namespace EvreNix.Core.Services;

public interface ILocalUpdateService
{
    Task<LocalInstallResult> ExtractAsync(string moduleId, string zipPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}
