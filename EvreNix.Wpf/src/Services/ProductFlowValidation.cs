/*
 * Builds an in-memory product feed and drives the main view model through a full edition and
 * install flow, stopping at the first unmet expectation. CreateHttp rewrites one fixture zip for
 * each module that has a legacy id, records each package's SHA-256 hash and size in a two-edition
 * catalog, and returns an HttpClient whose handler serves that catalog and those packages.
 * RunAsync's checks expect feed contents like those CreateHttp builds: two editions, and modules
 * at version 1.6.0. RunAsync loads the feed, selects Pro and installs three modules in order, then
 * checks again. It next tries a switch to Smart, inspects the Updates page for binding errors, and
 * writes a screenshot and a result file to the output folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using EvreNix.Core.Models;
using EvreNix.Core.Workspace;
using EvreNix.Updates;
using EvreNix.Wpf.ViewModels;

namespace EvreNix.Wpf.Services;

internal static class ProductFlowValidation
{
    /// <summary>
    /// Serves the catalog for either catalog address and any other URL from the package map; an
    /// unknown URL gets 404, so a wrong package URL appears as a download failure rather than an
    /// exception in this handler.
    /// </summary>
    private sealed class FixtureFeedHandler(ProductCatalog catalog, Dictionary<string, byte[]> packages) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            if (request.RequestUri!.AbsoluteUri is ProductCatalogService.StableAddress or ProductCatalogService.BetaAddress)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(catalog)) });
            return Task.FromResult(!packages.TryGetValue(request.RequestUri.AbsoluteUri, out var bytes) ? new HttpResponseMessage(HttpStatusCode.NotFound) : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
        }
    }
    internal static HttpClient CreateHttp(string fixtures)
    {
        var packages = new Dictionary<string, byte[]>();
        var records = new List<ProductPackage>();
        // Every module package is derived from this single template archive, so a missing template
        // throws before any client exists.
        string template = Path.Combine(fixtures, "packages", "TestApp-Contract.zip");
        byte[] sample = File.ReadAllBytes(template);
        foreach (var module in TalrafenWorkspace.Modules.Where(m => m.LegacyId != null))
        {
            // The template bytes are reopened on each pass so every module's archive is rebuilt
            // independently from the unmodified template.
            using var source = new MemoryStream(sample);
            using var zip = new ZipArchive(source);
            using var destination = new MemoryStream();
            // The destination is left open so its bytes stay readable after the output archive is
            // disposed; disposal finishes the zip, so the array must be read only after this
            // block.
            using (var outZip = new ZipArchive(destination, ZipArchiveMode.Create, true))
                foreach (var entry in zip.Entries)
                {
                    using var target = outZip.CreateEntry(entry.FullName).Open();
                    using var input = entry.Open();
                    // Non-manifest entries are copied byte for byte; only the manifest is
                    // rewritten.
                    if (entry.FullName != "module.manifest.json") { input.CopyTo(target); continue; }
                    using var reader = new StreamReader(input);
                    var payload = StrictJson.Object(reader.ReadToEnd());
                    // Replacing the identity fields makes each copy of the template present itself
                    // as a distinct module release.
                    payload["moduleId"] = module.Id;
                    payload["directoryName"] = module.DirectoryName;
                    payload["legacyHeartbeatAppId"] = module.LegacyId;
                    // Only cyvivel is marked pro, so the Smart edition, which lists only common
                    // releases, holds one module fewer than Pro.
                    payload["variant"] = module.Id == "cyvivel" ? "pro" : "common";
                    // This version must match the catalog record and the 1.6.0 that RunAsync
                    // expects after each install.
                    payload["version"] = "1.6.0";
                    using var writer = new StreamWriter(target);
                    writer.Write(payload.ToJsonString());
                }
            byte[] data = destination.ToArray();
            string url = "https://fixture.test/" + module.Id + ".zip";
            packages.Add(url, data);
            // Release id is the module id plus "1"; the hash is uppercase hex of the rewritten
            // bytes, so it matches exactly what the handler returns.
            records.Add(new ProductPackage(module.Id + "1", module.Id, module.Id == "cyvivel" ? "pro" : "common", "1.6.0", url, Convert.ToHexString(SHA256.HashData(data)), data.LongLength, "1.6.0", "隔离测试发行；不包含真实业务程序", false));
        }
        // Pro lists every release, while Smart lists only the common ones.
        var catalog = new ProductCatalog(2, DateTimeOffset.UtcNow, [new ProductDefinition("pro", "Pro", records.Select(p => p.ReleaseId).ToArray()), new ProductDefinition("smart", "Smart", records.Where(p => p.Variant == "common").Select(p => p.ReleaseId).ToArray())], records.ToArray());
        // Validation runs before the client is returned, so an inconsistent catalog fails here
        // instead of inside the view model.
        catalog.Validate();
        return new HttpClient(new FixtureFeedHandler(catalog, packages));
    }
    internal static async Task RunAsync(Window window, MainViewModel vm, TalrafenWorkspace workspace, string output)
    {
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        // Throws on the first failure, appending the view model's product hint to the message;
        // passing check texts accumulate for result.json.
        void Check(bool value, string text) { if (!value) throw new InvalidOperationException(text + ": " + vm.ProductHint); checks.Add(text); }
        Check(vm.AutomaticDownloads && vm.CurrentProduct == "尚未选择", "Fresh install defaults to automatic latest download and no assumed edition");
        await vm.CheckProductsCommand.ExecuteAsync(null);
        // Expects two editions and no module rows until an edition is confirmed.
        Check(!vm.IsError && vm.Products.Count == 2 && vm.ProductModules.Count == 0, "Fixed feed loads before edition selection, without arbitrary product downloads");
        vm.SelectedProduct = vm.Products.Single(p => p.Id == "pro");
        await vm.ConfirmProductCommand.ExecuteAsync(null);
        Check(!vm.IsError && vm.ProductModules.Count == 3 && vm.ProductModules.All(r => r.Status.Contains("已下载")), "Selecting Pro automatically downloads and verifies all three latest packages");
        // Downloading alone must leave no current file for any of these modules.
        Check(TalrafenWorkspace.Modules.Where(m => m.LegacyId != null).All(m => !File.Exists(workspace.CurrentPath(m.Id))), "Automatic download does not activate or launch business programs");
        // Fixed order; each module must be active at 1.6.0 before the next is installed.
        foreach (string module in new[] { "balltracker", "ballmachine", "cyvivel" })
        {
            var row = vm.ProductModules.Single(r => r.ModuleId == module);
            await vm.InstallProductModuleCommand.ExecuteAsync(row);
            Check(!vm.IsError && ManagedRelease.Active(workspace, module)?.Version == "1.6.0", "Sequential install and configuration preparation: " + module);
        }
        Check(vm.ProductModules.All(r => r.Status == "已是最新"), "All three module states refresh to up to date");
        // Config files are hashed after installation so a later query can be compared byte for
        // byte; a missing config file throws here.
        var hashes = TalrafenWorkspace.Modules.Where(m => m.LegacyId != null).ToDictionary(m => m.Id, m => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(workspace.ConfigPath(m.Id)))));
        await vm.CheckProductsCommand.ExecuteAsync(null);
        Check(!vm.IsError && vm.ProductModules.All(r => !r.CanInstall), "Repeated latest check does not offer same-version reinstall or downgrade");
        Check(hashes.All(pair => pair.Value == Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(workspace.ConfigPath(pair.Key))))), "Repeated query preserves all external configurations");
        vm.SelectedProduct = vm.Products.Single(p => p.Id == "smart");
        await vm.ConfirmProductCommand.ExecuteAsync(null);
        // Confirming Smart after Pro installs must raise an error and keep pro as the current
        // product.
        Check(vm.IsError && vm.CurrentProduct == "pro", "Incompatible product switch is refused without changing selected installation");
        Check(vm.State.Modules.All(m => !m.Pid.HasValue), "No real or fixture business process was launched by installation");
        vm.NavigateCommand.Execute("Updates");
        // The page is visited once before tracing starts, then revisited with the listener
        // attached, so only errors from a fresh load are captured; the delays let pending
        // dispatcher work run.
        await Task.Delay(150);
        window.UpdateLayout();
        using var messages = new StringWriter();
        using var listener = new TextWriterTraceListener(messages);
        // Only binding errors reach the listener, so any captured text fails the check.
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;
        PresentationTraceSources.DataBindingSource.Listeners.Add(listener);
        try
        {
            vm.NavigateCommand.Execute("Overview"); vm.NavigateCommand.Execute("Updates"); await Task.Delay(150); window.UpdateLayout(); Check(messages.ToString().Length == 0, "Customer update page has no binding errors");
            var frame = (FrameworkElement)window.Content!;
            // The bitmap takes the rendered size of the window content at 96 DPI.
            var bitmap = new RenderTargetBitmap((int)frame.ActualWidth, (int)frame.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(frame);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(Path.Combine(output, "Updates.png"))) encoder.Save(file);
        }
        finally { PresentationTraceSources.DataBindingSource.Listeners.Remove(listener); }
        // Reached only when every check passed, since Check throws otherwise; the remaining flags
        // are fixed values.
        File.WriteAllText(Path.Combine(output, "result.json"), JsonSerializer.Serialize(new { passed = true, checks, workspaceRoot = workspace.Root, externalSettingsPreserved = true, productInf = false }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
