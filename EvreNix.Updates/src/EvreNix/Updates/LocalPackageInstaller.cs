/*
 * Extracts a package zip into a fresh staging folder under the install root, then moves it into a
 * new per-module directory. While reading the zip it hashes the package and checks each entry's
 * count, size, path shape, link attributes and duplicates. It records the hash and the sorted
 * executable paths in a JSON marker inside the folder. The finally block deletes staging whenever
 * the final move did not happen.
 */
using System.IO.Compression;
using EvreNix.Core.Models;
using EvreNix.Core.Services;

namespace EvreNix.Updates;

public sealed class LocalPackageInstaller(string installRoot) : ILocalUpdateService
{
    public async Task<LocalInstallResult> ExtractAsync(string moduleId,string zipPath,IProgress<double>? progress=null,CancellationToken cancellationToken=default)
    {
        // moduleId becomes a directory name, so only 1 to 64 letters, digits, underscores or
        // hyphens pass; "a/b" or an empty id throws before anything is created.
        if(!System.Text.RegularExpressions.Regex.IsMatch(moduleId,@"^[a-zA-Z0-9_-]{1,64}$"))throw new ArgumentException("模块 ID 无效。");
        // RejectLinks checks root and every existing ancestor for reparse points.
        string root=Path.GetFullPath(installRoot); Directory.CreateDirectory(root); RejectLinks(root);
        string staging=Path.Combine(root,".staging-"+Guid.NewGuid().ToString("N"));
        // A UTC timestamp plus the first 8 hex digits of a GUID keeps two installs within the same
        // second from colliding.
        string target=Path.Combine(root,moduleId,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(staging);
        try
        {
            string zipHash="";
            await Task.Run(async () =>
            {
                await using var packageStream=new FileStream(zipPath,FileMode.Open,FileAccess.Read,FileShare.Read);
                // The whole file is hashed first, then Position is reset to 0 so ZipArchive reads
                // from the start.
                byte[] hash=await System.Security.Cryptography.SHA256.HashDataAsync(packageStream,cancellationToken);
                zipHash=Convert.ToHexString(hash); packageStream.Position=0;
                using ZipArchive archive=new(packageStream,ZipArchiveMode.Read,leaveOpen:true);
                // Both empty archives and archives with more than 50,000 entries are rejected.
                if(archive.Entries.Count is > 50_000 or 0)throw new InvalidDataException("ZIP 条目数量不受支持。");
                long total=0; HashSet<string> used=new(StringComparer.OrdinalIgnoreCase);
                for(int entryIndex=0;entryIndex<archive.Entries.Count;entryIndex++)
                {
                    cancellationToken.ThrowIfCancellationRequested(); var entry=archive.Entries[entryIndex];
                    // entry.Length is the uncompressed size: the cap is 8 GiB per entry and 20 GiB
                    // in total, and checked turns a long overflow into an exception instead of a
                    // wrap.
                    total=checked(total+entry.Length); if(entry.Length>8L<<30||total>20L<<30)throw new InvalidDataException("ZIP 解压大小超过允许的上限。");
                    string rawPath=entry.FullName.Replace('\\','/');
                    string[] parts=rawPath.Split('/',StringSplitOptions.RemoveEmptyEntries);
                    // Rejects rooted paths, drive colons, dot segments, names ending in a dot or
                    // space, reserved characters, control characters and device names: "aux.log"
                    // fails, "auxiliary" passes.
                    if(Path.IsPathRooted(rawPath)||rawPath.Contains(':')||parts.Length==0||parts.Any(p=>p is "."or".."||p.EndsWith('.')||p.EndsWith(' ')||p.IndexOfAny(new[]{'<','>','"','|','?','*'})>=0||p.Any(char.IsControl)||System.Text.RegularExpressions.Regex.IsMatch(p,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])($|\.)",System.Text.RegularExpressions.RegexOptions.IgnoreCase)))throw new InvalidDataException("ZIP 包含非法路径："+rawPath);
                    // The high 16 bits hold the Unix mode, where type 0xA000 is a symlink; 0x400
                    // is the Windows reparse-point attribute.
                    if((entry.ExternalAttributes>>16&0xF000)==0xA000||(entry.ExternalAttributes&0x400)!=0)throw new InvalidDataException("ZIP 不允许包含链接。");
                    string destination=Path.GetFullPath(Path.Combine(staging,Path.Combine(parts)));
                    // used ignores case, so "A.txt" and "a.txt" in one zip count as duplicates.
                    if(!Within(destination,staging)||!used.Add(destination))throw new InvalidDataException("ZIP 路径越界或重复："+rawPath);
                    // Entries ending in "/" are directories; file entries create their parents
                    // because archives may omit directory entries.
                    if(rawPath.EndsWith('/'))Directory.CreateDirectory(destination);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        await using var input=entry.Open();
                        await using var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,useAsync:true);
                        await input.CopyToAsync(output,cancellationToken);
                    }
                    // Progress counts entries, not bytes: entry 5 of 10 reports 50.
                    progress?.Report((entryIndex+1.0)/archive.Entries.Count*100);
                }
            },cancellationToken);
            string[] executables=Directory.GetFiles(staging,"*.exe",SearchOption.AllDirectories).Select(file=>Path.GetRelativePath(staging,file)).Order(StringComparer.OrdinalIgnoreCase).ToArray();
            // A package without any .exe is refused, and nothing is moved into place.
            if(executables.Length==0)throw new InvalidDataException("ZIP 中没有 EXE，未安装或切换模块。");
            cancellationToken.ThrowIfCancellationRequested();
            // The marker is written inside staging so it arrives with the release; SourceSha256 is
            // the hash of the bytes actually extracted.
            await File.WriteAllTextAsync(Path.Combine(staging,"talrafen-local-install.json"),System.Text.Json.JsonSerializer.Serialize(new{ModuleId=moduleId,SourceSha256=zipHash,InstalledAtUtc=DateTime.UtcNow,ExecutablePaths=executables,InstallMethod="ManualLocalPackage"},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}),cancellationToken);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); RejectLinks(Path.GetDirectoryName(target)!);
            // After the move, staging no longer exists, so the finally block deletes nothing.
            Directory.Move(staging,target);
            return new(target,executables.Select(path=>Path.Combine(target,path)).ToArray());
        }
        finally { if(Within(staging,root)&&Directory.Exists(staging))Directory.Delete(staging,true); }
    }
    /// <summary>
    /// Appending a separator keeps "C:\app2\x" from counting as inside "C:\app"; a path equal to
    /// root returns false.
    /// </summary>
    private static bool Within(string path,string root)=>Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
    private static void RejectLinks(string path)
    {
        for(DirectoryInfo? info=new DirectoryInfo(path);info!=null;info=info.Parent)
            if(info.Exists&&(info.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("安装目录不能经过符号链接或目录联接。");
    }
}
