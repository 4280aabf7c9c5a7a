/*
 * Fetches a release catalog and package zips over HTTPS, refusing redirects and content encodings
 * and bounding every read. A package is kept only after its size and SHA-256 match the catalog.
 * Downloads stream into a uniquely named partial file, which is renamed to an uppercase-hash name
 * in the workspace packages folder. An existing file with that name is reverified and reused.
 * Validate and VerifyAsync are static, so other installers apply the same checks.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using EvreNix.Core.Workspace;
namespace EvreNix.Updates;
/// <summary>
/// Variant and LegacyCommon are init-only, outside the positional constructor; ToString renders the
/// module's directory name and version.
/// </summary>
public sealed record CatalogRelease(string ModuleId,string Version,string PackageUrl,string Sha256,long SizeBytes)
{public string? Variant{get;init;}public bool LegacyCommon{get;init;}public override string ToString()=>TalrafenWorkspace.Module(ModuleId).DirectoryName+" · "+Version;}
public sealed record ReleaseCatalog(int CatalogVersion,CatalogRelease[] Releases);
public sealed class PackageDownloadService(HttpClient client,TalrafenWorkspace? workspace=null)
{
    /// <summary>
    /// With redirects off, 3xx responses reach CheckResponse and are rejected; with decompression
    /// off, the stored bytes are the ones the hash describes.
    /// </summary>
    public static HttpClient CreateClient()=>new(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.None}){Timeout=TimeSpan.FromMinutes(30)};
    public static Uri RequireHttps(string value){if(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.UserInfo.Length>0||uri.Fragment.Length>0)throw new InvalidDataException("下载来源必须为没有用户名、密码和片段的 HTTPS 地址。");return uri;}
    /// <summary>
    /// 8 GiB, the same as the per-entry limit in LocalPackageInstaller.
    /// </summary>
    public const long MaximumPackageBytes=8L<<30;
    public async Task<IReadOnlyList<CatalogRelease>> GetCatalogAsync(string address,CancellationToken token=default)
    {
        using var request=new HttpRequestMessage(HttpMethod.Get,RequireHttps(address));using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);CheckResponse(response);
        // The catalog body is capped at 1 MiB; a longer response throws during the copy.
        using var content=await response.Content.ReadAsStreamAsync(token);using var data=new MemoryStream();await CopyBounded(content,data,1_048_576,null,null,token);
        var node=StrictJson.Object(System.Text.Encoding.UTF8.GetString(data.ToArray()));var catalog=node.Deserialize<ReleaseCatalog>(new JsonSerializerOptions{PropertyNameCaseInsensitive=true}) ?? throw new InvalidDataException("发布清单为空。");
        // Only CatalogVersion 1 with at most 500 releases is accepted, and every release is
        // validated.
        if(catalog.CatalogVersion!=1||catalog.Releases is null||catalog.Releases.Length>500)throw new InvalidDataException("发布清单版本或数量不受支持。");foreach(var release in catalog.Releases)Validate(release);
        // Releases are grouped by the (ModuleId, Version) pair with ordinal comparison, so "1.0"
        // and "1.0" collide but "1.0A" and "1.0a" do not.
        if(catalog.Releases.GroupBy(r=>(r.ModuleId,r.Version)).Any(g=>g.Count()>1))throw new InvalidDataException("发布清单存在重复模块版本。");return catalog.Releases;
    }
    public async Task<string> DownloadAsync(CatalogRelease release,IProgress<double>? progress=null,CancellationToken token=default)
    {
        if(workspace is null)throw new InvalidOperationException("下载前请先在 Settings 建立 Talrafen Ai 资料夹，并重启管理器启用。");
        Validate(release);workspace.Initialize();
        // Naming by hash maps identical content to one path, so a package already downloaded is
        // reverified and reused.
        string destination=workspace.PathFor("packages",release.Sha256.ToUpperInvariant()+".zip");
        if(File.Exists(destination)){await VerifyAsync(destination,release.Sha256,release.SizeBytes,token);progress?.Report(100);return destination;}
        // The GUID keeps concurrent downloads apart; the finally block removes the partial file on
        // failure, and after File.Move it no longer exists.
        string partial=workspace.PathFor("packages",".download-"+Guid.NewGuid().ToString("N")+".partial");
        try
        {
            using var request=new HttpRequestMessage(HttpMethod.Get,RequireHttps(release.PackageUrl));using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);CheckResponse(response);
            // A missing Content-Length is allowed, because CopyBounded still enforces the byte
            // count.
            if(response.Content.Headers.ContentLength is {} length&&length!=release.SizeBytes)throw new InvalidDataException("服务器包大小与发布清单不符。");
            await using(var input=await response.Content.ReadAsStreamAsync(token))
            await using(var output=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,useAsync:true))
            {
                // The limit equals SizeBytes, so extra bytes throw during the copy and a short
                // body fails this check.
                if(await CopyBounded(input,output,release.SizeBytes,progress,release.SizeBytes,token)!=release.SizeBytes)throw new InvalidDataException("下载不完整，未提交包文件。");
                // Flush(true) also pushes the data to disk before the hash is checked.
                await output.FlushAsync(token);output.Flush(true);
            }
            // The partial file is renamed only after size and hash match.
            await VerifyAsync(partial,release.Sha256,release.SizeBytes,token);workspace.Check(destination);File.Move(partial,destination);return destination;
        }
        finally{if(File.Exists(partial))File.Delete(partial);}
    }
    /// <summary>
    /// Rejects "evrenix", any ModuleId that differs from its canonical Module(id).Id, non-HTTPS
    /// URLs, empty or over-80-character versions, hashes that aren't 64 hex digits, and sizes
    /// outside 1 byte to 8 GiB.
    /// </summary>
    public static void Validate(CatalogRelease release){if(release.ModuleId=="evrenix")throw new InvalidDataException("管理器自升级需要独立更新器，此入口仅下载三个受管 App。");if(TalrafenWorkspace.Module(release.ModuleId).Id!=release.ModuleId)throw new InvalidDataException("下载清单必须使用规范 moduleId。");RequireHttps(release.PackageUrl);if(string.IsNullOrWhiteSpace(release.Version)||release.Version.Length>80||release.Sha256 is null||!System.Text.RegularExpressions.Regex.IsMatch(release.Sha256,"^[0-9a-fA-F]{64}$")||release.SizeBytes<=0||release.SizeBytes>MaximumPackageBytes)throw new InvalidDataException("包版本、SHA-256 或大小无效。");}
    private static void CheckResponse(HttpResponseMessage response)
    {
        // This runs before EnsureSuccessStatusCode so a 3xx gets its own message.
        if((int)response.StatusCode is >=300 and <400)throw new InvalidDataException("下载地址发生跳转，请使用最终 HTTPS 地址更新来源。");
        response.EnsureSuccessStatusCode();
        // Any Content-Encoding would make the received bytes differ from the hashed package.
        if(response.Content.Headers.ContentEncoding.Count>0)throw new InvalidDataException("下载服务器不能对发布包再次编码。");
    }
    /// <summary>
    /// The length is compared first, so a size mismatch fails without hashing; the hex comparison
    /// ignores case.
    /// </summary>
    public static async Task VerifyAsync(string file,string expected,long size,CancellationToken token=default)
    {await using var stream=File.OpenRead(file);if(stream.Length!=size||!Convert.ToHexString(await SHA256.HashDataAsync(stream,token)).Equals(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("发布包大小或 SHA-256 校验失败；未安装或运行。");}
    /// <summary>
    /// The count is checked before each write, so at most limit bytes reach output; progress is
    /// reported only when total &gt; 0, for example 50 of 200 bytes reports 25.
    /// </summary>
    private static async Task<long> CopyBounded(Stream input,Stream output,long limit,IProgress<double>? progress,long? total,CancellationToken token)
    {var buffer=new byte[81920];long count=0;while(true){int read=await input.ReadAsync(buffer,token);if(read==0)break;count=checked(count+read);if(count>limit)throw new InvalidDataException("下载内容超过允许大小。");await output.WriteAsync(buffer.AsMemory(0,read),token);if(total>0)progress?.Report(count*100.0/total.Value);}return count;}
}
