using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;
using EvreNix.Core.InitialInstallation;
using EvreNix.Core.Models;
using EvreNix.Core.Processes;
using EvreNix.Core.Runtime;
using EvreNix.Core.Services;
using EvreNix.Core.Workspace;
using EvreNix.Updates;

namespace EvreNix.Wpf.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
        => await ExecuteAsync(ct => coordinator!.StartAsync(selectedModules, ct));

    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopAsync()
        => await ExecuteAsync(ct => coordinator!.StopAsync(ct));

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private async Task RestartAsync()
        => await ExecuteAsync(ct => coordinator!.RestartAsync(selectedModules, ct));

    [RelayCommand(CanExecute = nameof(Editable))]
    private async Task BrowseExecutableAsync(string? arguments)
    {
        (string? id, bool ready) value = ModuleKey(arguments);
        if (!value.ready)
        {
            return;
        }

        OpenFileDialog dialog = new()
        {
            Title = Catalog.Text("label.executable"),
            Filter = "macOS App (.app)|*.app|" + Catalog.Text("filter.executable")
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        ModuleRuntimeProfile updatedProfile = Profile(value.id!) with
        {
            ExecutablePath = dialog.FileName,
            Enabled = true
        };
        // The profile is saved only when no settings file exists yet for this module; otherwise
        // the new executable path lives only in memory until Save Settings writes it.
        if (!File.Exists(TalrafenPath.ModuleSettings(value.id!)))
        {
            await settings!.Save(updatedProfile);
        }

        Profile(value.id!) = updatedProfile;
        // FindIndex returns -1 when the id is not in the editable list, and the indexer then
        // throws, so the module must already be listed.
        editableModules![editableModules.FindIndex(item => item.Id == value.id)] = EditableModule.FromProfile(updatedProfile);
        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(Editable))]
    private async Task EditConfigurationAsync(string? arguments)
    {
        (string? id, bool ready) value = ModuleKey(arguments);
        if (!value.ready)
        {
            return;
        }

        string? configuration = await platform!.PickFileAsync(
            Catalog.Text("config.pick"),
            "Configuration (.txt)|*.txt|" + Catalog.Text("filter.all"));
        if (string.IsNullOrWhiteSpace(configuration))
        {
            return;
        }

        ModuleRuntimeProfile previousProfile = Profile(value.id!);
        ModuleRuntimeProfile updatedProfile = previousProfile with
        {
            ConfigurationPath = configuration,
            Enabled = true
        };
        // The in-memory profile is updated before the save so the view reflects the new path
        // immediately; if the save throws, the previous profile is put back and the editable list
        // is left untouched.
        Profile(value.id!) = updatedProfile;
        try
        {
            await settings!.Save(updatedProfile);
        }
        catch (Exception ex)
        {
            Profile(value.id!) = previousProfile;
            ShowMessage(Catalog.Format("message.operationFailed", ex.Message), true);
            return;
        }

        editableModules![editableModules.FindIndex(item => item.Id == value.id)] = EditableModule.FromProfile(updatedProfile);
        await RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(Editable))]
    private async Task SyncParametersAsync()
    {
        await ExecuteGuarded(async () =>
        {
            UpdatePort();
            settings!.SyncHostParameters();
            foreach (ModuleRuntimeProfile profile in settings.Profiles)
            {
                Profile(profile.Id) = profile;
            }

            editableModules!.Clear();
            editableModules.AddRange(settings.Profiles.Select(EditableModule.FromProfile));
            await RefreshAsync();
            ShowMessage(Catalog.Get("message.parametersSynced"));
        });
    }

    [RelayCommand(CanExecute = nameof(Editable))]
    private async Task ImportConfigurationAsync()
    {
        await ExecuteGuarded(async () =>
        {
            string? file = await platform!.PickFileAsync(
                Catalog.Text("config.importCentral"),
                "Writable PSTalrafenShell Configuration (ux0-patch.txt)|ux0-patch.txt|All Files|*.*");
            if (string.IsNullOrWhiteSpace(file))
            {
                return;
            }

            // The picked file is checked as a regular configuration file before any settings are
            // read or changed.
            platform.EnsureRegularConfigurationFile(file);
            var existing = settings!.Profiles.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            ConfigurationFileService service = new(settings.Paths);
            List<ConfigurationFile> inspected = service.Inspect(file);
            // Only files that the inspector marks as selectable and whose id matches an existing
            // profile are applied; an import with zero matches changes nothing, not even the
            // catalog fingerprint.
            List<ConfigurationFile> accepted = inspected.Where(item => item.IsSelectableForImport && existing.Contains(item.Id)).ToList();
            if (accepted.Count == 0)
            {
                ShowMessage(Catalog.Text("config.noMatchingModule"), true);
                return;
            }

            settings.ImportConfigurationCatalogIfChanged(service.Fingerprint(inspected));
            Dictionary<string, string?> previous = settings.Profiles.Select(profile => (profile.Id, profile.ConfigurationPath)).ToDictionary(item => item.Id, item => item.ConfigurationPath, StringComparer.Ordinal);
            try
            {
                foreach (ConfigurationFile item in accepted)
                {
                    settings.SetConfigurationPath(item.Id, item.Path, item.Enabled);
                    Profile(item.Id) = settings.Profiles.Single(profile => profile.Id == item.Id);
                }
                editableModules!.Clear();
                editableModules.AddRange(settings.Profiles.Select(EditableModule.FromProfile));
                await RefreshAsync();
                ShowMessage(Catalog.Format("config.importDone", accepted.Count));
            }
            catch
            {
                // Rollback errors are logged and swallowed so that the original import exception,
                // not the rollback failure, is what is rethrown to the guard.
                try
                {
                    foreach (KeyValuePair<string, string?> pair in previous)
                    {
                        // Each module keeps its current Enabled flag during rollback, so only the
                        // configuration path is reverted, not the enabled state set by the import.
                        settings.SetConfigurationPath(pair.Key, pair.Value, Profile(pair.Key).Enabled);
                        Profile(pair.Key) = settings.Profiles.Single(profile => profile.Id == pair.Key);
                    }
                }
                catch (Exception rollbackException)
                {
                    Serilog.Log.Error(rollbackException, "Configuration path rollback failed after import error");
                }

                throw;
            }
        });
    }

    [RelayCommand(CanExecute = nameof(Editable))]
    private async Task SaveSettingsAsync()
    {
        await ExecuteGuarded(async () =>
        {
            ProjectorPort = "/dev/" + SelectedProjectorPort;
            // A new controller is built from the current password and baud rate so that the saved
            // port and credentials take effect for the next projector command.
            projectorController = new VivitekController(new SerialProjectorTransport(project!.Logger, probeBaudRates: configuredProjectorBaudRate), ProjectorPassword, project.Logger);
            foreach (EditableModule module in editableModules!)
            {
                await settings!.Save(module.ToProfile());
                Profile(module.Id) = settings.Load(module.Id);
            }

            await RefreshAsync();
            ShowMessage(Catalog.Get("message.settingsSaved"));
        });
    }

    [RelayCommand]
    private void RefreshPorts()
        => AvailableProjectorPorts = SerialProjectorTransport.DeviceNames();

    [RelayCommand(CanExecute = nameof(CanProbe))]
    private async Task ProbeProjectorAsync()
    {
        await ExecuteGuarded(async () =>
        {
            try
            {
                UpdatePort();
                projectorController = new VivitekController(new SerialProjectorTransport(project!.Logger, probeBaudRates: configuredProjectorBaudRate), ProjectorPassword, project.Logger);
            }
            catch (ArgumentException ex)
            {
                ShowMessage(Catalog.Format("message.probeFailed", ex.Message), true);
                return;
            }

            // The probe runs under two limits: its own no-response timeout and an outer guard
            // delay, so a hung transport cannot keep the command busy forever.
            Task<ProjectorUnitInfo?> probeTask = PresentationDefaults.ProbeProjectorAsync(
                projectorController, noResponseTimeout: TimeSpan.FromSeconds(15));
            DateTimeOffset probeStartedAt = DateTimeOffset.Now;
            // Expected attempts counts the first try plus retries; a negative retry count is
            // clamped to zero, so it is never below 1.
            int expectedAttempts = 1 + Math.Max(
                0,
                PresentationDefaults.ProjectorProbeRetryCount);
            Task completed = await Task.WhenAny(
                probeTask,
                Task.Delay(PresentationDefaults.ProjectorProbeGuardTimeout));
            // When the guard delay wins, the probe task is left running and its result is ignored;
            // the message reports the timeout, port, baud rate, attempt count and the number of
            // baud rates tried (the configured one plus the defaults).
            if (!ReferenceEquals(completed, probeTask))
            {
                ShowMessage(
                    Catalog.Format(
                        expectedAttempts == 1
                            ? "message.probeBounded"
                            : "message.probeBoundedRetried",
                        (int)PresentationDefaults.ProjectorProbeGuardTimeout.TotalSeconds,
                        Port,
                        configuredProjectorBaudRate,
                        expectedAttempts,
                        1 + DefaultProjectorBaudRates.Length),
                    true);
                return;
            }

            ProjectorUnitInfo? info = await probeTask;
            // The classification result supplies both the message key and whether it counts as a
            // failure; a null info is treated as a real connection failure with retries allowed
            // only when more than one attempt is expected.
            ProjectorProbeExpectationOutcome outcome = ProjectorProbeExpectationPolicy.Classify(background: false,
                projectorConfigured: true, probeOutcome: info is null
                    ? ProjectorStabilityProbeOutcome.Failed
                    : ProjectorStabilityProbeOutcome.CompletedAllScenarios,
                failureMessage: info?.Model ?? string.Empty,
                reportedPowerState: EvreNix.Core.Models.ProjectorPowerState.Unknown,
                actualConnectionFailure: info is null,
                expectedProjectorRemoved: false,
                attemptDuration: DateTimeOffset.Now - probeStartedAt,
                minimumNoResponseDuration: TimeSpan.FromSeconds(1),
                retryAllowed: expectedAttempts > 1);
            if (info is null)
            {
                ShowMessage(
                    Catalog.Format(
                        outcome.DisplayKey,
                        Port,
                        configuredProjectorBaudRate,
                        expectedAttempts),
                    true);
                return;
            }
            CurrentProjectorInfo = info;
            ProjectorFirmware = info.FirmwareRevision;
            ProjectorSerial = info.SerialNumber;
            // The reported baud rate is stored only when it is positive, so a zero or missing rate
            // keeps the configured value.
            if (info.Baud is > 0 and int parsedBaudRate)
            {
                ConfiguredProjectorBaudRate = parsedBaudRate;
            }

            ShowMessage(Catalog.Format(outcome.DisplayKey, info.Model), outcome.IsFailure);
        });
    }

    [RelayCommand(CanExecute = nameof(HardwareReady))]
    private async Task ProjectorOnAsync()
    {
        await ExecuteGuarded(async () =>
        {
            UpdatePort();
            // The controller is rebuilt on every power command so that port, password and baud
            // rate edits made since the last command are used.
            projectorController = new VivitekController(new SerialProjectorTransport(project!.Logger, probeBaudRates: configuredProjectorBaudRate), ProjectorPassword, project.Logger);
            // The manual baud rate is copied to the project's projector settings before powering
            // on, so other parts of the project use the same rate.
            project.Projector.ManualBaudRate = configuredProjectorBaudRate;
            await projectorController.PowerOnAsync();
            ShowMessage(Catalog.Get("message.projectorStarted"));
        });
    }

    [RelayCommand(CanExecute = nameof(HardwareReady))]
    private async Task ProjectorOffAsync()
    {
        await ExecuteGuarded(async () =>
        {
            UpdatePort();
            projectorController = new VivitekController(new SerialProjectorTransport(project!.Logger, probeBaudRates: configuredProjectorBaudRate), ProjectorPassword, project.Logger);
            project.Projector.ManualBaudRate = configuredProjectorBaudRate;
            await projectorController.PowerOffAndWaitAsync();
            ShowMessage(Catalog.Get("message.projectorStopped"));
        });
    }

    [RelayCommand]
    private void BrowseZip()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = Catalog.Get("label.zip"),
            Filter = "Archive (.zip)|*.zip|All Files|*.*"
        };
        if (dialog.ShowDialog() == true)
        {
            SelectedPackagePath = dialog.FileName;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExtract))]
    private async Task ExtractPackageAsync(CancellationToken cancellationToken)
    {
        if (project is null || workspace is null)
        {
            return;
        }

        await ExecuteGuarded(async () =>
        {
            // The runtime root is prepared from the current profiles before the package import
            // reads or writes project paths.
            workspace.RuntimeRoot(Profiles());
            ModulePackageService service = new(project.Paths, new EvreNix.Updates.ZipExtractor());
            PackageImportResult result = await service.ImportAsync(SelectedPackagePath, cancellationToken);
            // A package whose runtime distribution fails validation is still reported and
            // refreshed, but as degraded, with the missing component count; Package is only read
            // on the validated path.
            if (!result.RuntimeDistributionValidated)
            {
                StageReports.Insert(0, StageReport.FromValidation(result.MissingComponents));
                ShowMessage(Catalog.Format("message.packageImportedDegraded", result.MissingComponents.Count), true);
                await RefreshAsync();
                return;
            }

            InstalledPackage package = result.Package!;
            StageReports.Insert(0, StageReport.FromModuleSetup(package.ModuleSetup));
            ShowMessage(Catalog.Format("message.packageImported", package.Version));
            await RefreshAsync();
        });
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivatePackageAsync()
    {
        await ExecuteGuarded(async () =>
        {
            if (SelectedUpdatePackage is null)
            {
                throw new ModuleActivationException(Catalog.Text("message.packageNotSelected"));
            }

            ModuleActivationService activation = new(workspace!, project!.Logger);
            // A rejected activation returns quietly, with no refresh and no success message.
            if (await activation.ActivateAsync(SelectedUpdatePackage) is EvreNix.Core.Workspace.ModuleActivationResult.Rejected)
            {
                return;
            }

            await RefreshAsync();
            ShowMessage(Catalog.Get("message.packageActivated"));
        });
    }

    [RelayCommand]
    private void OpenDataDirectory()
        => OpenDirectory(env!.DataDirectory);

    [RelayCommand(CanExecute = nameof(CanBrowseLegacy))]
    private async Task BrowseLegacySourceAsync(LegacySourceViewModel? source)
    {
        string? path = source?.Kind switch
        {
            EvreNix.Core.Workspace.LegacySourceKind.File =>
                await platform!.PickFileAsync(Catalog.Get("label.legacySource.pick"), "ZIP Archive (*.zip)|*.zip|All Files|*.*"),
            EvreNix.Core.Workspace.LegacySourceKind.ShellRelease =>
                await platform!.PickFileAsync(Catalog.Get("label.legacySource.pickShellRelease"), "Talrafen shell release (*.zip;PSTalrafenShell*.exe)|*.zip;*.exe;PSTalrafenShell.app|All files|*.*"),
            EvreNix.Core.Workspace.LegacySourceKind.Directory =>
                await platform!.PickDirectoryAsync(Catalog.Get("label.legacySource.pickDirectory")),
            _ => null
        };
        // The source is updated even when picking was cancelled: an empty path clears the
        // candidate root and shows "not configured", and a scan runs only for a non-empty path.
        if (source is not null)
        {
            source.CandidateRoot = path;
            source.EvidenceText = string.IsNullOrWhiteSpace(path)
                ? Catalog.Get("label.notConfigured")
                : path;
            if (!string.IsNullOrWhiteSpace(path))
            {
                await ScanLegacySourceAsync(source);
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanScanLegacySource))]
    private async Task ScanLegacySourceAsync(LegacySourceViewModel? source)
    {
        await ExecuteGuarded(async () => UpdateActionReport(await (LegacySourceImportPresenter.ScanByKindAsync(
            workspace!, project!.Logger, source!.Kind, source!.CandidateRoot!) ?? throw new ProductImportException(
                OfficialProductCatalogStatus.SelectFailed,
                EvreNix.Core.Workspace.SelectedLegacyInventoryStatus.Missing))));
    }

    [RelayCommand(CanExecute = nameof(CanBrowseLegacy))]
    private void ClearLegacySource(LegacySourceViewModel? source)
    {
        if (source is null)
        {
            return;
        }
        source.CandidateRoot = null;
        source.EvidenceText = Catalog.Get("label.notConfigured");
        source.StatusText = Catalog.Get("state.pending");
        source.CanonicalRoot = null;
        source.ImportCandidate = null;
        SelectedLegacyImportCandidate = null;
        HasLegacyScanResult = false;
        OnPropertyChanged(nameof(CanImportLegacy));
        ImportLegacyOnlyCommand.NotifyCanExecuteChanged();
        ImportLegacyAndStartCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanImportLegacySource))]
    private async Task ImportLegacySourceAsync(LegacySourceViewModel? source)
    {
        await ExecuteGuarded(async () =>
        {
            LegacyImportResult result = await (LegacySourceImportPresenter.ImportByKindAsync(
                workspace!, project!.Logger, source!.Kind, source!.CandidateRoot!) ?? throw new ProductImportException(
                    OfficialProductCatalogStatus.SelectFailed));
            // A reused import and an adopted import both finish early; only a newly imported
            // result goes on to configuration retargeting and the incomplete-import check.
            if (result.Reused)
            {
                ShowMessage(Catalog.Text("import.legacyReuseNoChanges"));
                await RefreshAsync();
                return;
            }
            if (result.Adopted)
            {
                ShowLegacyAdoptionReport(result);
                ShowMessage(Catalog.Get("message.legacyImportAdopted"));
                await RefreshAsync();
                return;
            }

            // Retargeting runs before the refresh so the refreshed view already shows the new
            // configuration path.
            await RequestLegacyConfigurationRetargetAsync(result);
            UpdateActionReport(result);
            // The import is already committed at this point, so a failed refresh is logged and
            // reported as pending instead of being rethrown as an import failure.
            try
            {
                await RefreshAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Projection refresh failed after committed legacy import");
                ShowMessage(Catalog.Get("message.legacyImportRefreshPending"), true);
                return;
            }
            if (result.Incomplete)
            {
                ShowMessage(FirstUseFinalization.FormatLegacyIncompleteImport(result), true);
                return;
            }

            ShowMessage(Catalog.Format("message.legacyImportImported", result.Records.Count));
        });
    }

    private void ShowLegacyAdoptionReport(LegacyImportResult result)
    {
        LegacyImportReport report = result.Report!;
        StageReports.Add(new StageReport(
            Catalog.Get("report.legacyImport"),
            "Done",
            Catalog.Format("report.legacyImportSummary", report.Summary.Verified, report.Summary.Imported, report.Summary.Duplicate, report.Summary.Failed),
            report.ReportId));
    }

    private async Task RequestLegacyConfigurationRetargetAsync(LegacyImportResult result)
    {
        LegacyModuleSource? configuration = result.SelectedSources.FirstOrDefault(source =>
            source.Kind is EvreNix.Core.Workspace.LegacyModuleKind.ConfigurationFile
                && source.Value is "ux0-patch.txt" or "ux0-vpatch.txt");
        // A declared install path wins; otherwise ux0-vpatch.txt suggests vpatch.txt and anything
        // else suggests ux0-patch.txt.
        string? defaultResult = configuration?.DeclaredInstallPath
            ?? (configuration?.Value == "ux0-vpatch.txt" ? "vpatch.txt" : "ux0-patch.txt");
        // Retargeting needs the legacy file to still exist on disk; a missing file or a cancelled
        // save dialog leaves the settings alone.
        if (configuration is null || string.IsNullOrWhiteSpace(defaultResult) || !File.Exists(configuration.LegacyPath))
        {
            return;
        }
        string? resultPath = await platform!.PickSaveFileAsync(Catalog.Text("config.retarget.save"),
            defaultResult, Catalog.Text("config.retarget.filter"));
        if (string.IsNullOrWhiteSpace(resultPath))
        {
            return;
        }
        using LegacyConfigurationRetargetService retarget = new(workspace!.Paths);
        LegacyConfigurationRetargetResult retargeted = retarget.RetargetBeside(
            configuration.LegacyPath, resultPath);
        // Among the imported configuration files, the one with the highest target module value is
        // picked, and its legacy migration is suppressed so it is not applied a second time.
        ConfigurationModuleEvidenceFile? file = result.Records
            .SelectMany(record => record.ConfigurationFiles?.Files ?? Array.Empty<ConfigurationModuleEvidenceFile>())
            .Where(item => item.Role == "configuration")
            .OrderByDescending(item => item.ToModule)
            .FirstOrDefault();
        if (file is not null)
        {
            workspace.SuppressLegacyConfigurationMigration(result.ReportId, file.ToModule, file.Path);
        }
        // The ZeroService flag selects the target module: talrafenShell when set, henkaku otherwise.
        settings!.SetConfigurationPath(configuration.ZeroService ? "talrafenShell" : "henkaku",
            retargeted.ResultPath, true);
        editableModules![editableModules.FindIndex(item => item.Id == (configuration.ZeroService
            ? "talrafenShell" : "henkaku"))] = EditableModule.FromProfile(settings.Load(configuration.ZeroService
                ? "talrafenShell" : "henkaku"));
        if (retargeted.ModuleEvidence is not null)
        {
            string moduleId = configuration.ZeroService ? "talrafenShell" : "henkaku";
            ProductDefinition product = OfficialProducts.Definition(OfficialProducts.ProductForModule(moduleId));
            ProductModuleContribution? configurationContribution = product.Modules.FirstOrDefault(module
                => module.Role == ProductModuleRole.ExclusiveConfiguration);
            // The product's setup module id is used only when it is declared and still current for
            // that product; otherwise the module id itself is used.
            EvreNix.Core.Workspace.TalrafenModule setupModule = configurationContribution?.WorkspaceSetupModuleId
                is not null and var setupId && OfficialProducts.IsCurrentModule(product.Id, setupId)
                ? EvreNix.Core.Workspace.TalrafenModuleId.Parse(setupId) : new(moduleId);
            workspace.WriteConfigurationEvidence(retargeted.ModuleEvidence.Artifact,
                product.Id, setupModule, retargeted.ModuleEvidence.Entries);
            // The last entry is checked first as a shortcut; both paths find the same index when
            // the id appears once.
            int index = editableModules[^1].Id == moduleId ? editableModules.Count - 1 : editableModules.FindIndex(item => item.Id == moduleId);
            editableModules[index] = EditableModule.FromProfile(settings.Load(configuration.ZeroService ? "talrafenShell" : "henkaku"));
        }
    }

    [RelayCommand(CanExecute = nameof(CanBrowseLegacy))]
    private async Task BrowseLegacyDirectoryAsync()
    {
        await ExecuteGuarded(async () =>
        {
            string? directory = await platform!.PickDirectoryAsync(Catalog.Get("label.migrationPickDirectory"));
            if (!string.IsNullOrWhiteSpace(directory))
            {
                LegacyDirectory = directory;
            }
        });
    }

    [RelayCommand]
    private void OpenLegacyMigration()
    {
        LegacyMigrationVisible = !LegacyMigrationVisible;
        if (LegacyMigrationVisible)
        {
            // The scan is started without awaiting so the toggle returns at once; its errors are
            // handled inside the guarded scan.
            _ = ScanLegacyInstallationAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanScanLegacy))]
    private async Task ScanLegacyInstallationAsync()
    {
        await ExecuteGuarded(async () => UpdateActionReport(workspace!.ScanLegacyInstallation(LegacyDirectory)));
    }

    [RelayCommand(CanExecute = nameof(CanImportLegacy))]
    private async Task ImportLegacyAndStartAsync()
    {
        await ExecuteGuarded(async () =>
        {
            FirstConfigurationSelectionPreview? preview = await RunLegacyModuleImportAsync(true);
            if (preview is null)
            {
                return;
            }

            await RefreshAsync();
            LegacyImportImported = false;
            ExtractionReadyToActivate = false;
            ShowMessage(Catalog.Get("message.legacyImportImported"));
            // Modules start only after the refresh and flag reset, so the start uses the imported
            // profiles.
            await StartAsync();
        });
    }

    [RelayCommand(CanExecute = nameof(CanImportLegacy))]
    private async Task ImportLegacyOnlyAsync()
    {
        await ExecuteGuarded(async () =>
        {
            if (await RunLegacyModuleImportAsync(true) is null)
            {
                return;
            }

            await RefreshAsync();
            LegacyImportImported = false;
            ExtractionReadyToActivate = false;
            ShowMessage(Catalog.Get("message.legacyImportImported"));
        });
    }

    [RelayCommand(CanExecute = nameof(WorkspaceReady))]
    private async Task RecoverLegacyMigrationAsync()
    {
        await ExecuteGuarded(async () =>
        {
            FirstUseFirtimeInitialization init = CreateFirstUseInitializationService();
            FirtimeTransactionSnapshot snapshot = init.GetTransactionSnapshot();
            // An invalid transaction is resumed only when a quarantine or discard recovery action
            // is offered; otherwise it cannot be recovered here and an error is raised.
            if (snapshot.State == FirstUseTransactionState.Invalid)
            {
                if (snapshot.RecoveryActions.Any(item => item.ActionId is FirstUseRecoveryActionIds.QuarantineInvalid or FirstUseRecoveryActionIds.DiscardInvalid))
                {
                    FirtimeRecoveryResult invalidRecovery = await init.ResumeAsync();
                    UpdateActionReport(invalidRecovery);
                    await RefreshAsync();
                    // The message is shown as an error if the transaction is still invalid after
                    // resuming.
                    ShowMessage(Catalog.Format("message.setupInvalidTransactionRecovered", invalidRecovery.ReportId), invalidRecovery.State == FirstUseTransactionState.Invalid);
                    return;
                }
                throw new LegacyMigrationException(Catalog.Text("message.setupInvalidTransaction"));
            }

            // The root directory comes from the snapshot first and falls back to the pending
            // legacy review; without either, recovery stops with an error.
            string? directory = snapshot.RootDirectory;
            if (string.IsNullOrWhiteSpace(directory))
            {
                LegacyPendingReview? pending = workspace!.FindLegacyPendingReview();
                directory = pending?.RootDirectory;
            }
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new LegacyMigrationException(Catalog.Get("message.legacyRecoveryMissing"));
            }

            FirstConfigurationSelectionPreview? preview = await RunLegacyModuleImportAsync(
                rejectPending: false,
                allowPartialRetry: true);
            if (preview is null)
            {
                return;
            }

            // Stale user configurations are removed only after a successful partial retry, and
            // files generated by the transaction are passed in as protected.
            await RemoveStaleLegacyUserConfigurationsAsync(snapshot.GeneratedUserFiles);
            await RefreshAsync();
            ShowMessage(Catalog.Format("message.legacyPartialRetried", preview.ImportReportId));
        });
    }

    private async Task RemoveStaleLegacyUserConfigurationsAsync(IReadOnlySet<string>? protectedFiles)
    {
        if (project is null || settings is null)
        {
            return;
        }

        // Paths are compared by full path, ignoring case, so any configuration path still used by
        // a profile is never deleted.
        var retainedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ModuleRuntimeProfile profile in settings.Profiles)
        {
            if (!string.IsNullOrWhiteSpace(profile.ConfigurationPath))
            {
                retainedPaths.Add(Path.GetFullPath(profile.ConfigurationPath));
            }
        }

        foreach (ModuleRuntimeProfile profile in settings.Profiles)
        {
            string canonicalPath = Path.GetFullPath(
                TalrafenPath.UserConfigurationFor(profile.Id));
            if (!File.Exists(canonicalPath) || retainedPaths.Contains(canonicalPath))
            {
                continue;
            }

            try
            {
                // Empty files and files in the protected set are skipped and kept.
                if (File.ReadAllBytes(canonicalPath).SequenceEqual(Array.Empty<byte>()) ||
                    protectedFiles?.Contains(canonicalPath) == true)
                {
                    continue;
                }
                ConfigurationManagementService configurations = new(settings.Paths);
                DeleteConfigurationResult result = configurations.DeleteCanonical(
                    profile.Id,
                    canonicalPath);
                if (result.Backup is not null)
                {
                    StageReports.Add(new StageReport(
                        Catalog.Format(
                            "configurations.action.delete.file",
                            Catalog.ModuleName(profile.Id),
                            profile.ConfigurationPath),
                        "Done",
                        Catalog.Format(
                            result.RestoredModuleSource
                                ? "configurations.delete.backup.restored"
                                : "configurations.delete.backup.retained",
                            result.Backup.Path),
                        Path.GetFileNameWithoutExtension(result.Backup.Path)));
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(
                    ex,
                    "Legacy migration cleanup could not parse or remove {ConfigurationPath} for {ModuleId}; file was left in place",
                    profile.ConfigurationPath,
                    profile.Id);
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckProducts))]
    private async Task CheckProductsAsync(CancellationToken cancellationToken)
        => await ExecuteGuarded(ct => NetworkHealthAsync(async () =>
            acquisition!.ApplyCatalog(await InstallationSession().RefreshAsync(
                ProductCheckScope.BothProducts, SelectedProductLanguage.Code,
                SelectedProductRegion?.Code, cancellationToken))), cancellationToken);

    [RelayCommand(CanExecute = nameof(CanChooseProduct))]
    private async Task ConfirmProductAsync(CancellationToken cancellationToken)
        => await ExecuteGuarded(ct => NetworkHealthAsync(async () =>
            acquisition!.ApplyCatalog(InstallationSession().ConfirmProductSelection(BuildProductSelection()))), cancellationToken);

    [RelayCommand(CanExecute = nameof(CanDownloadProducts))]
    private async Task DownloadLatestProductsAsync(CancellationToken cancellationToken)
        => await ExecuteGuarded(ct => NetworkHealthAsync(async () =>
        {
            await InstallationSession().DownloadAndVerifyAsync(BuildProductSelection(), cancellationToken);
            await InstallationSession().RefreshAsync(
                ProductSelectionSnapshot.ProductKinds(HenkakuArchiveRole.Required,
                    TalrafenShellArchiveRole.Optional), SelectedProductLanguage.Code,
                SelectedProductRegion?.Code, cancellationToken);
        }), cancellationToken);

    [RelayCommand(CanExecute = nameof(CanInstallProduct))]
    private async Task InstallProductModuleAsync(ProductModuleViewModel module, CancellationToken cancellationToken)
    {
        await ExecuteGuarded(async ct => InstallationStatus = module.QueueInstall().StatusText, cancellationToken);
    }

    [RelayCommand(CanExecute = nameof(CanLoadCatalog))]
    private async Task LoadCatalogAsync(CancellationToken cancellationToken)
    {
        // The load phase semaphore lets only one catalog load run at a time; it is released in
        // finally even after cancellation.
        await loadPhase.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The token returned by BeginInitialInventory replaces the command token for the rest
            // of the load.
            cancellationToken = BeginInitialInventory();
            await RefreshLatestAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The loaded message appears only when the initial inventory finished, no catalog
            // warning was shown, and the latest release lookup succeeded.
            if (InitialInventoryCompleted &&
                !FirstUseFinalization.FormatCatalogWarning(acquisition!) &&
                latestRelease is { Success: true })
            {
                ShowMessage(Catalog.Text("message.latestLoaded"));
            }
        }
        finally
        {
            loadPhase.Release();
        }
    }

    [RelayCommand(CanExecute = nameof(CanDownloadRelease))]
    private async Task DownloadReleaseAsync(CancellationToken cancellationToken)
    {
        await ExecuteGuarded(async () =>
        {
            if (latestRelease is null)
            {
                throw new UpdateRejectedException(Catalog.Text("message.noOfficialReleaseLoaded"));
            }
            // Availability is checked again inside the guard because state may have changed since
            // the command was enabled.
            if (!CanDownloadRelease())
            {
                throw new UpdateRejectedException(Catalog.Text("message.downloadUnavailable"));
            }

            UpdateReport report = await updates!.DownloadAndVerifyAsync(latestRelease, cancellationToken);
            // The update is staged only after download and verification succeed, using the release
            // directory for that version.
            workspace!.StageUpdate(descriptor!, project!.Paths.ReleaseDirectory(latestRelease.Info.Version));
            StageReports.Insert(0, new StageReport(Catalog.Text("report.releaseVerified"), "Done",
                Catalog.Format("message.updateVerified", report.Asset.FileName), report.ReportId));
            await RefreshAsync();
            ShowMessage(Catalog.Text("message.releaseReady"));
        }, cancellationToken);
    }
}
