/*
 * Turns a package zip into a managed release. When a catalog entry is given, it first verifies
 * size and hash. It then extracts through LocalPackageInstaller into the workspace's
 * staging/packages area and checks the manifest's version and variant. Finally it moves the folder
 * into the module's releases directory.
 */
using EvreNix.Core.Workspace;

namespace EvreNix.Updates;

public sealed class ManagedPackageInstaller(TalrafenWorkspace workspace)
{
    public async Task<ManagedRelease> InstallAsync(string id,string zipPath,CatalogRelease? expected=null,IProgress<double>? progress=null,CancellationToken token=default)
    {
        workspace.Initialize();var module=TalrafenWorkspace.Module(id);
        // Modules whose LegacyId is null are refused here.
        if(module.LegacyId is null)throw new InvalidOperationException("管理器自升级需要独立更新器。");
        if(expected is not null)
        {
            if(module.Id!=expected.ModuleId)throw new InvalidDataException("下载包模块不一致。");
            await PackageDownloadService.VerifyAsync(zipPath,expected.Sha256,expected.SizeBytes,token);
        }
        var result=await new LocalPackageInstaller(workspace.PathFor("staging","packages")).ExtractAsync(module.Id,zipPath,progress,token);
        var manifest=ManagedRelease.Load(result.InstallDirectory,module.Id);
        if(expected is not null)
        {
            // The hash recorded during extraction is compared again, so a file changed between
            // verification and extraction is caught.
            var marker=StrictJson.Object(File.ReadAllText(Path.Combine(result.InstallDirectory,"talrafen-local-install.json")));
            if(!string.Equals(marker["SourceSha256"]?.ToString(),expected.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("解压时的包摘要与下载清单不一致，未提交版本目录。");
        }
        if(expected is not null&&manifest.Version!=expected.Version)throw new InvalidDataException("包内版本与发布清单不符。");
        var expectedVariant=expected?.Variant;
        // The variant must match, except that legacy-common balltracker or ballmachine packages
        // with no manifest variant satisfy "common".
        if(expectedVariant is not null&&manifest.Variant!=expectedVariant&&!(expected!.LegacyCommon&&manifest.Variant is null&&expectedVariant=="common"&&module.Id is "balltracker"or"ballmachine"))throw new InvalidDataException("包内产品型号与所选发行不符。");
        token.ThrowIfCancellationRequested();
        // The folder name is the version plus 8 GUID hex digits, such as "1.2.0-3f9a1c2b".
        string target=workspace.PathFor(module.DirectoryName,"releases",manifest.Version+"-"+Guid.NewGuid().ToString("N")[..8]);
        Directory.Move(result.InstallDirectory,target);
        return ManagedRelease.Load(target,module.Id);
    }
}
