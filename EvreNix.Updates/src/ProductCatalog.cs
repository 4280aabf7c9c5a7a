/*
 * Describes an update catalog that maps product editions to release packages, and downloads it.
 * ProductCatalogService.ReadAsync fetches a channel's JSON, caps its size, deserializes it into
 * ProductCatalog and runs Validate before returning it, so Latest and Eligible work on a checked
 * catalog. Validate keeps release ids unique, binds CyviVel packages to editions and forbids
 * equally ranked versions within one product module, which keeps the ordering in Latest free of
 * ties.
 */
using System.IO; using System.Net.Http.Headers; using System.Text.Json.Nodes; using System.Security.Cryptography; using System.Text.Json; using System.Text.RegularExpressions; using EvreNix.Core.Workspace; namespace EvreNix.Updates;
public sealed record ProductDefinition(string Id,string Name,string[] ReleaseIds){public override string ToString()=>Name;}
/// <summary>
/// ManagerSupported parses both versions with System.Version.Parse; Validate only checks the
/// minimum version with TryParse.
/// </summary>
public sealed record ProductPackage(string ReleaseId,string ModuleId,string Variant,string Version,string PackageUrl,string Sha256,long SizeBytes,string MinimumManagerVersion,string ReleaseNotes,bool LegacyCommon=false){public CatalogRelease Download=>new(ModuleId,Version,PackageUrl,Sha256,SizeBytes){Variant=Variant,LegacyCommon=LegacyCommon};public bool ManagerSupported=>System.Version.Parse(MinimumManagerVersion)<=System.Version.Parse(ManagedRelease.ManagerVersion);}
public sealed record ProductCatalog(int CatalogVersion,DateTimeOffset PublishedUtc,ProductDefinition[] Products,ProductPackage[] Packages){
/// <summary>
/// Returns null when no package is eligible; otherwise the package ranked highest by
/// ReleaseVersion.
/// </summary>
public ProductPackage? Latest(string productId,string moduleId)=>Eligible(productId,moduleId).OrderByDescending(p=>ReleaseVersion.Parse(p.Version)).FirstOrDefault();
/// <summary>
/// Single throws unless exactly one product has the id. Release ids match ordinally, and only
/// packages of the requested module are kept.
/// </summary>
public IEnumerable<ProductPackage> Eligible(string productId,string moduleId){var product=Products.Single(p=>p.Id==productId);return Packages.Where(p=>product.ReleaseIds.Contains(p.ReleaseId,StringComparer.Ordinal)&&p.ModuleId==moduleId);}
/// <summary>
/// Serves both as the set of allowed product ids and as the allowed CyviVel variants.
/// </summary>
public static readonly string[] EditionIds=["norritra","smart","pro"];
/// <summary>
/// Structural limits come first: catalog version 2, a non-default publish time, 1 to 3 products and
/// at most 500 packages. Null records and duplicate ids are rejected before any per-record check.
/// </summary>
public void Validate(){if(CatalogVersion!=2||PublishedUtc==default||Products is null||Packages is null||Products.Length is <1 or >3||Packages.Length>500) throw new InvalidDataException("产品清单格式不受支持。");if(Products.Any(p=>p is null)||Packages.Any(p=>p is null))throw new InvalidDataException("产品清单不能包含空记录。");if(Products.GroupBy(p=>p.Id).Any(g=>g.Count()>1)||Packages.GroupBy(p=>p.ReleaseId).Any(g=>g.Count()>1))throw new InvalidDataException("产品或发行标识重复。");foreach(var p in Packages){
// Builds the download record and parses both version strings, so malformed entries are caught here
// rather than later in Latest or ManagerSupported.
if(string.IsNullOrWhiteSpace(p.ReleaseId)||p.ReleaseId.Length>120||!Regex.IsMatch(p.ReleaseId,"^[a-zA-Z0-9._-]+$")||p.ReleaseNotes is null||p.ReleaseNotes.Length>16000)throw new InvalidDataException("发行标识或更新说明无效。");PackageDownloadService.Validate(p.Download);ReleaseVersion.Parse(p.Version);if(!System.Version.TryParse(p.MinimumManagerVersion,out _))throw new InvalidDataException("最低管理器版本无效。");
// balltracker and ballmachine must be "common". Any other module must be cyvivel with an edition
// variant, and LegacyCommon is rejected for it.
if(p.ModuleId is "balltracker" or "ballmachine"){if(p.Variant!="common")throw new InvalidDataException("BallTracker 和 BallMachine 必须使用通用发行。");}else if(p.ModuleId!="cyvivel"||!EditionIds.Contains(p.Variant)||p.LegacyCommon)throw new InvalidDataException("CyviVel 必须声明 Norritra、Smart 或 Pro 型号。");}
// A product may reference common packages or those of its own edition; for example, product "pro"
// referencing a "smart" CyviVel package is rejected.
foreach(var product in Products){if(!EditionIds.Contains(product.Id)||string.IsNullOrWhiteSpace(product.Name)||product.Name.Length>80||product.ReleaseIds is null||product.ReleaseIds.Distinct().Count()!=product.ReleaseIds.Length)throw new InvalidDataException("产品定义无效。");foreach(var id in product.ReleaseIds){var p=Packages.SingleOrDefault(p=>p.ReleaseId==id)??throw new InvalidDataException("产品引用不存在的发行包。");if(p.Variant!="common"&&p.Variant!=product.Id)throw new InvalidDataException("产品引用了其他型号的 CyviVel。");}
// Within each module of a product no two versions may compare equal, so Latest never has to pick
// between tied candidates.
foreach(var group in product.ReleaseIds.Select(id=>Packages.Single(p=>p.ReleaseId==id)).GroupBy(p=>p.ModuleId)){var versions=group.Select(p=>ReleaseVersion.Parse(p.Version)).ToArray();for(int i=0;i<versions.Length;i++)for(int j=i+1;j<versions.Length;j++)if(versions[i].CompareTo(versions[j])==0)throw new InvalidDataException("同一产品模块包含相同优先级的多个版本。");}}}
}
public sealed class ProductCatalogService(HttpClient http){
public const string StableAddress="https://upgrade.example/ai/catalogs/v2/stable.json";
public const string BetaAddress="https://upgrade.example/ai/catalogs/v2/beta.json";
public static string Address(string channel)=>channel switch{"stable"=>StableAddress,"beta"=>BetaAddress,_=>throw new InvalidDataException("未知更新渠道。")};
/// <summary>
/// Redirect statuses and any content encoding are rejected. The body is read in 81,920-byte chunks,
/// and a chunk is refused before it is written if the buffered total would pass 1,048,576 bytes:
/// with 1,000,000 bytes held, a further full chunk gives 1,081,920 and throws.
/// </summary>
public async Task<ProductCatalog> ReadAsync(string channel,CancellationToken token=default){using var request=new HttpRequestMessage(HttpMethod.Get,Address(channel));request.Headers.CacheControl=new(){NoCache=true,NoStore=true};using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);int code=(int)response.StatusCode;if(code is >=300 and <400)throw new InvalidDataException("固定清单不能跳转。");response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentEncoding.Count!=0)throw new InvalidDataException("清单不能经过额外编码。");await using var source=await response.Content.ReadAsStreamAsync(token);using var memory=new MemoryStream();var buffer=new byte[81920];int read;while((read=await source.ReadAsync(buffer,token))>0){if(memory.Length+read>1048576)throw new InvalidDataException("产品清单超过 1 MB。");await memory.WriteAsync(buffer.AsMemory(0,read),token);}var node=StrictJson.Object(System.Text.Encoding.UTF8.GetString(memory.ToArray()));var c=node.Deserialize<ProductCatalog>(new JsonSerializerOptions{PropertyNameCaseInsensitive=true})??throw new InvalidDataException("产品清单为空。");c.Validate();return c;}
}
