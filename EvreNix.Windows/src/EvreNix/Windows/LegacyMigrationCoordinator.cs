/*
 * Imports a legacy installation's configuration into a workspace in three phases: checks, staging,
 * then commit. The checks reject overlapping directories, unfinished journals, missing releases
 * and running programs. Staging builds a separate candidate workspace under staging/<id>, backs up
 * every legacy source with its hash, and runs the per-module and manager migrations there. Before
 * committing, it re-hashes both the legacy sources and the existing target files to catch
 * concurrent changes. It then takes the per-module config locks in sorted order and hands the
 * candidate's data, config and current-pointer files to MigrationTransaction.Commit. Recover takes
 * the same import lock and config locks before replaying an unfinished transaction.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvreNix.Core.Workspace;

namespace EvreNix.Windows;

public sealed class LegacyMigrationCoordinator(TalrafenWorkspace workspace)
{
	private TalrafenWorkspace _workspace = workspace;

	/// <summary>
	/// Returns the migration id, the migration record path and the imported module ids.
	/// replaceExisting makes legacy values win on conflict. keepExistingConflicts lets conflicts
	/// pass without throwing. Every module in installation must have an entry in releases, or the
	/// import throws before anything is staged.
	/// </summary>
	public LegacyMigrationResult Import(LegacyInstallation installation, IReadOnlyDictionary<string, ManagedRelease> releases, bool replaceExisting = false, string? userDataDirectory = null, bool keepExistingConflicts = false)
	{
		_workspace.Initialize();
		// FileShare.None makes this handle an exclusive process-wide guard, held until the method
		// returns. A concurrent Import or Recover fails to open the same file instead of
		// interleaving with this one.
		using var importLock = new FileStream(_workspace.PathFor("transactions", "legacy-import.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		// Both directions are checked, so a legacy directory equal to, inside, or containing the
		// workspace root is rejected.
		if (TalrafenWorkspace.Within(_workspace.Root, installation.Directory) || TalrafenWorkspace.Within(installation.Directory, _workspace.Root))
			throw new InvalidOperationException("旧安装与目标 Talrafen Ai 目录不能相同或互相嵌套。");
		// A journal left behind means an earlier commit did not finish, and Recover must run
		// before any new import.
		if (File.Exists(new MigrationTransaction(_workspace).JournalPath))
			throw new InvalidOperationException("请先恢复未完成的迁移任务。");
		foreach (var module in installation.Modules)
		{
			if (TalrafenWorkspace.Within(_workspace.Root, module.ConfigurationDirectory) || TalrafenWorkspace.Within(module.ConfigurationDirectory, _workspace.Root))
				throw new InvalidOperationException("旧配置来源与新安装目录不能相同或互相嵌套。");
			if (!releases.TryGetValue(module.ModuleId, out var release))
				throw new InvalidOperationException("缺少已适配的目标版本：" + module.ModuleId);
			// The release must already be installed under this workspace's releases folder for the
			// module. The current pointer written later stores its path relative to this root.
			if (!TalrafenWorkspace.Within(release.Directory, _workspace.PathFor(TalrafenWorkspace.Module(module.ModuleId).DirectoryName, "releases")))
				throw new InvalidOperationException("目标版本尚未安装到本次 Talrafen Ai。");
			if (module.ModuleId == "cyvivel" && release.ConfigurationAdapter != "cyvivel-config-v1")
				throw new InvalidOperationException("目标 CyviVel 尚未声明旧目录迁移支持。");
			if (module.ModuleId == "cyvivel")
			{
				CyviVelEditions.ValidateSource(module, release);
				// Only a same-variant CyviVel release may replace the active one here. An active
				// release of another variant aborts the import.
				var activeCyviVel = ManagedRelease.Active(_workspace, "cyvivel");
				if (activeCyviVel is not null && activeCyviVel.Variant != release.Variant)
					throw new InvalidOperationException("跨型号切换需要独立迁移流程。");
			}
			// The legacy program, the target entry point and any active release must all be
			// stopped, so none of them writes files while they are being hashed and copied.
			EnsureNotRunning(module.Executable);
			EnsureNotRunning(release.EntryPoint);
			var activeRelease = ManagedRelease.Active(_workspace, module.ModuleId);
			if (activeRelease is not null) EnsureNotRunning(activeRelease.EntryPoint);
		}

		// "N" format gives 32 hex digits without hyphens. The id names the staging folder, the
		// backup folder, the manager evidence file and the migration record.
		var id = Guid.NewGuid().ToString("N");
		var stagingRoot = _workspace.PathFor("staging", id, "candidate");
		MigrationPrivateDirectories.Create(_workspace.PathFor("staging", id));
		MigrationPrivateDirectories.Create(_workspace.PathFor("backups", "legacy-import", id));

		var candidate = new TalrafenWorkspace(stagingRoot);
		candidate.Initialize();
		// Modules whose factory origin is unchanged start from an empty candidate. All other
		// modules get their existing config and data copied in below, so the migration merges onto
		// the values already in use.
		var included = installation.Modules.Where(m => FactoryConfigurationOrigin.IsUnchanged(_workspace, m.ModuleId))
			.Select(m => m.ModuleId).ToHashSet();
		// Maps each existing target file to its hash before staging. Later this snapshot catches
		// both modified files and files that appeared during preparation.
		var before = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		// "evrenix" is appended so the manager's own config folder is snapshotted too. Distinct
		// stops a module listed twice from being processed twice.
		foreach (var moduleId in installation.Modules.Select(m => m.ModuleId).Append("evrenix").Distinct())
		{
			var folder = TalrafenWorkspace.Module(moduleId).DirectoryName;
			new ConfigurationStore(_workspace).Read(moduleId);
			// The evrenix entry has only a config folder, with no data folder.
			foreach (var source in EnumerateFiles(_workspace.PathFor("config", folder)).Concat(moduleId == "evrenix" ? [] : EnumerateFiles(_workspace.PathFor("data", folder)))) before[source] = MigrationTransaction.Hash(source);
			if (File.Exists(_workspace.CurrentPath(moduleId))) before[_workspace.CurrentPath(moduleId)] = MigrationTransaction.Hash(_workspace.CurrentPath(moduleId));
			if (moduleId != "evrenix" && File.Exists(FactoryConfigurationOrigin.PathFor(_workspace, moduleId))) before[FactoryConfigurationOrigin.PathFor(_workspace, moduleId)] = MigrationTransaction.Hash(FactoryConfigurationOrigin.PathFor(_workspace, moduleId));
			if (!included.Contains(moduleId))
			{
				CyviVelConfiguration.CopyTree(_workspace.PathFor("config", folder), candidate.PathFor("config", folder));
				if (moduleId != "evrenix") CyviVelConfiguration.CopyTree(_workspace.PathFor("data", folder), candidate.PathFor("data", folder));
			}
		}
		// Maps each legacy source path to the hash taken when it was backed up. The keys are
		// case-insensitive, like Windows paths.
		var sourceHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		// Backs one legacy file up to backups/legacy-import/<id>/source/<relative>. File.Copy
		// without overwrite throws if two sources map to the same relative path. Re-hashing the
		// backup proves the file did not change mid-copy.
		void Copy(string source, string relative)
		{
			LegacyInstallDetector.CheckPath(source);
			var hash = MigrationTransaction.Hash(source);
			var backup = _workspace.PathFor("backups", "legacy-import", id, "source", relative);
			Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
			File.Copy(source, backup, false);
			if (hash != MigrationTransaction.Hash(backup)) throw new IOException("迁移来源在复制期间变化。");
			sourceHashes[source] = hash;
		}

		if (installation.ManagerConfiguration is not null) Copy(installation.ManagerConfiguration, "EvreNix/watchdog_config.json");
		// SourceFiles is lazy, so its path checks and its file-count limit can throw from inside
		// this loop.
		foreach (var module in installation.Modules)
			foreach (var file in LegacyMigrationCoordinator.SourceFiles(module))
				if (!new[] { ".exe", ".dll", ".pdb", ".meta" }.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
					Copy(file, module.ModuleId + "/" + (module.ConfigurationOnly ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(file))).Substring(0, 12) + "-" + Path.GetFileName(file) : Path.GetRelativePath(module.ConfigurationDirectory, file)));
		// SingleOrDefault throws if the installation lists more than one cyvivel module.
		var digi = installation.Modules.SingleOrDefault(m => m.ModuleId == "cyvivel")?.UserDataDirectory;
		// User data is resolved in this order: the explicit argument, the directory the legacy
		// CyviVel module reports, then the edition's default folder if it exists.
		var actualUser = userDataDirectory ?? digi;
		var variant = releases.GetValueOrDefault("cyvivel")?.Variant;
		if (actualUser is null && variant is not null && Directory.Exists(CyviVelEditions.Get(variant).DefaultUserData)) actualUser = CyviVelEditions.Get(variant).DefaultUserData;
		if (actualUser is not null)
			foreach (var file in EnumerateUserFiles(actualUser)) Copy(file, "CyviVel-user/" + Path.GetRelativePath(actualUser, file));
		// This test does not look at whether the default folder was found. Whenever neither an
		// explicit nor a discovered directory exists, the current user's preferences are also
		// exported into the candidate.
		if (userDataDirectory is null && digi is null && installation.Modules.Any(m => m.ModuleId == "cyvivel")) CyviVelUserPreferences.ExportCurrentUser(candidate, variant);

		foreach (var module in installation.Modules)
		{
			var release = releases[module.ModuleId];
			// The fingerprint covers the module's backed-up sources: files it discovered, files
			// under its config directory, and for CyviVel files under the user directory. Entries
			// are sorted by path, joined as "path:hash" lines and hashed with SHA-256. For
			// example, "a:H1\nb:H2" gives the same fingerprint whatever order the files were
			// copied in.
			var sourceFingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", sourceHashes.Where(p => module.DiscoveredFiles?.Contains(p.Key, StringComparer.OrdinalIgnoreCase) == true || TalrafenWorkspace.Within(p.Key, module.ConfigurationDirectory) || module.ModuleId == "cyvivel" && actualUser is not null && TalrafenWorkspace.Within(p.Key, actualUser)).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key + ":" + p.Value)))));
			var marker = candidate.PathFor("data", TalrafenWorkspace.Module(module.ModuleId).DirectoryName, "legacy-import.json");
			// The marker reaches the candidate only by copying the module's existing data. A
			// matching fingerprint means an earlier import used identical sources, so the adapters
			// get null instead of re-reading the legacy input.
			var alreadyPrepared = File.Exists(marker) && StrictJson.Object(File.ReadAllText(marker))["fingerprint"]?.ToString() == sourceFingerprint;
			if (module.ModuleId == "cyvivel")
			{
				if (module.ConfigurationOnly && !alreadyPrepared)
					CyviVelConfiguration.PrepareFromDirectory(candidate, release, LegacyMigrationCoordinator.PrepareFolderInput(candidate, module), actualUser, replaceExisting, keepExistingConflicts);
				else CyviVelConfiguration.Prepare(candidate, release, alreadyPrepared ? null : module.Executable, actualUser, replaceExisting, keepExistingConflicts);
			}
			else
			{
				var current = new ConfigurationStore(candidate).Read(module.ModuleId);
				if (!alreadyPrepared)
				{
					// Merges the release defaults, the current candidate content and the legacy
					// parameters. Conflicts are values that differ between current and legacy
					// content.
					var migration = ConfigurationParameters.Migrate(release.Defaults, current?.Content, LegacyParameterMigration.Read(module), replaceExisting);
					if (migration.Conflicts.Count > 0 && !replaceExisting && !keepExistingConflicts)
						throw new InvalidOperationException("以下参数已有不同现场值，请预览核对后选择采用旧值：" + string.Join("、", migration.Conflicts));
					// Saves against the current revision, or 0 when the module had no stored
					// configuration.
					new ConfigurationStore(candidate).Save(module.ModuleId, migration.Content, current?.Revision ?? 0, release.SchemaVersion, release.Schema);
					var parameterEvidence = candidate.PathFor("data", TalrafenWorkspace.Module(module.ModuleId).DirectoryName, "parameter-migration.json");
					Directory.CreateDirectory(Path.GetDirectoryName(parameterEvidence)!);
					// Records which legacy parameters were applied and which had no mapping.
					File.WriteAllText(parameterEvidence, new JsonObject { ["applied"] = new JsonArray(migration.Applied.Select(p => JsonValue.Create(p)).ToArray()), ["unmapped"] = new JsonArray(migration.Unmapped.Select(p => JsonValue.Create(p)).ToArray()) }.ToJsonString());
				}
				// Copies the release into the candidate and loads it from there, so the adapters
				// work on the staged copy.
				var destination = candidate.PathFor(TalrafenWorkspace.Module(module.ModuleId).DirectoryName, "releases", release.Version);
				CyviVelConfiguration.CopyTree(release.Directory, destination);
				var staged = ManagedRelease.Load(destination, module.ModuleId);
				// Configuration-only modules get a staged folder and a placeholder executable
				// path. Otherwise the adapter reads beside the real legacy executable.
				var discovered = module.ConfigurationOnly ? LegacyMigrationCoordinator.PrepareFolderInput(candidate, module) : module.Executable;
				if (module.ModuleId == "ballmachine" && !alreadyPrepared)
				{
					var modesPath = Path.Combine(Path.GetDirectoryName(discovered)!, "modes.json");
					var stagedModes = candidate.PathFor("config", "BallMachine", "modes.json");
					if (File.Exists(modesPath))
					{
						var merged = TrainingModeParameters.Merge(File.Exists(stagedModes) ? StrictJson.Object(File.ReadAllText(stagedModes)) : null, StrictJson.Object(File.ReadAllText(modesPath)), replaceExisting, keepExistingConflicts);
						// With a real executable, modesPath would point into the legacy folder.
						// The staged folder input is built first so the merged modes.json
						// overwrites only the staged copy.
						if (!module.ConfigurationOnly)
						{
							discovered = LegacyMigrationCoordinator.PrepareFolderInput(candidate, module with { DiscoveredFiles = LegacyMigrationCoordinator.SourceFiles(module).ToArray() });
							modesPath = Path.Combine(Path.GetDirectoryName(discovered)!, "modes.json");
						}
						File.WriteAllText(modesPath, merged.ToJsonString());
					}
				}
				// Adapters receive the executable-shaped path that locates their input, or null to
				// keep what the candidate already holds.
				ModuleConfigurationAdapters.Prepare(candidate, staged, alreadyPrepared ? null : discovered);
			}
			release.CheckConfiguration(candidate);
			Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
			// The marker and factory origin are written only after CheckConfiguration passes, so a
			// failed module leaves neither behind.
			TalrafenWorkspace.AtomicWrite(marker, new JsonObject { ["sourceDirectory"] = module.ConfigurationDirectory, ["fingerprint"] = sourceFingerprint }.ToJsonString());
			var factoryOrigin = FactoryConfigurationOrigin.PathFor(candidate, module.ModuleId);
			Directory.CreateDirectory(Path.GetDirectoryName(factoryOrigin)!);
			TalrafenWorkspace.AtomicWrite(factoryOrigin, new JsonObject { ["kind"] = "legacy", ["moduleId"] = module.ModuleId, ["sourceDirectory"] = module.ConfigurationDirectory, ["fingerprint"] = sourceFingerprint }.ToJsonString());
		}
		var store = new ConfigurationStore(candidate);
		var currentManager = store.Read("evrenix");
		// DeepClone keeps edits off currentManager's content. A missing manager configuration
		// starts as an empty object.
		JsonObject managerParameters = currentManager?.Content.DeepClone() as JsonObject ?? [];
		if (installation.ManagerConfiguration is not null)
		{
			// Legacy values replace existing ones when replaceExisting is set or the stored
			// revision is missing or at most 1. For example, revision 1 is treated as
			// still-default.
			var migration = LegacyManagerParameters.Plan(currentManager?.Content, installation.ManagerConfiguration, replaceExisting || currentManager?.Revision is not > 1);
			// Conflicts are fatal only against a manager configuration that has been saved more
			// than once.
			if (migration.Conflicts.Count > 0 && !replaceExisting && currentManager?.Revision > 1 && !keepExistingConflicts)
				throw new InvalidOperationException("VM 参数冲突，请预览核对后选择迁移方式：" + string.Join("、", migration.Conflicts));
			managerParameters = migration.Content;
			// The id in the file name stops repeated imports from overwriting each other's manager
			// evidence.
			var parameterEvidence = candidate.PathFor("data", "EvreNix", "parameter-migration-" + id + ".json");
			Directory.CreateDirectory(Path.GetDirectoryName(parameterEvidence)!);
			File.WriteAllText(parameterEvidence, new JsonObject { ["applied"] = new JsonArray(migration.Applied.Select(p => JsonValue.Create(p)).ToArray()), ["unmapped"] = new JsonArray(migration.Unmapped.Select(p => JsonValue.Create(p)).ToArray()) }.ToJsonString());
		}
		ConfigurationStore.AddMissing(managerParameters, ConfigurationStore.ManagerDefaults());
		// Reassigning ensures a newly created array is attached to managerParameters.
		var apps = managerParameters["Apps"] as JsonArray ?? [];
		managerParameters["Apps"] = apps;
		foreach (var module in installation.Modules)
		{
			var heartbeat = TalrafenWorkspace.Module(module.ModuleId).LegacyId;
			// Apps are matched by the module's legacy id. SingleOrDefault throws if two entries
			// share that AppId.
			var app = apps.OfType<JsonObject>().SingleOrDefault(a => a["AppId"]?.ToString() == heartbeat);
			if (app is null) { app = new JsonObject { ["AppId"] = heartbeat, ["FriendlyName"] = TalrafenWorkspace.Module(module.ModuleId).DirectoryName }; apps.Add(app); }
			var release = releases[module.ModuleId];
			app["ExePath"] = release.EntryPoint;
			// The current pointer names the release inside the real workspace, not the copy staged
			// in the candidate.
			TalrafenWorkspace.AtomicWrite(candidate.CurrentPath(module.ModuleId), new JsonObject { ["releaseDirectory"] = Path.GetRelativePath(_workspace.Root, release.Directory), ["version"] = release.Version, ["variant"] = release.Variant }.ToJsonString());
		}
		store.Save("evrenix", managerParameters, currentManager?.Revision ?? 0, currentManager?.SchemaVersion ?? 1);
		// Any legacy source deleted or changed since its backup aborts the import.
		foreach (var pair in sourceHashes)
			if (!File.Exists(pair.Key) || MigrationTransaction.Hash(pair.Key) != pair.Value) throw new IOException("旧资料已变化，请重新扫描。");
		foreach (var module in installation.Modules) EnsureNotRunning(module.Executable);

		var locks = new List<FileStream>();
		try
		{
			// Config locks are taken in sorted id order and held through the commit, then released
			// in the finally block even when a check throws.
			foreach (var moduleId in installation.Modules.Select(m => m.ModuleId).Append("evrenix").Distinct().OrderBy(x => x))
				locks.Add(new FileStream(_workspace.PathFor("transactions", "config-" + moduleId + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
			// Only candidate data and config files, minus lock files, plus each module's current
			// pointer are committed. Folder-input staging and release copies are left out.
			List<string> data = [.. EnumerateFiles(candidate.PathFor("data")).Concat(EnumerateFiles(candidate.PathFor("config"))).Select(p => Path.GetRelativePath(candidate.Root, p)).Where(p => !p.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))];
			data.AddRange(installation.Modules.Select(m => Path.GetRelativePath(candidate.Root, candidate.CurrentPath(m.ModuleId))));
			foreach (var pair in before)
				if (!File.Exists(pair.Key) || MigrationTransaction.Hash(pair.Key) != pair.Value) throw new IOException("目标资料在准备期间变化，请重新扫描。");
			// A target file that now exists but was not in the snapshot was created by someone
			// else during preparation, so the import stops.
			foreach (var path in data)
				if (File.Exists(_workspace.PathFor(path)) && !before.ContainsKey(_workspace.PathFor(path))) throw new IOException("目标出现新的资料，请重新扫描：" + path);
			foreach (var module in installation.Modules)
			{
				var imported = _workspace.PathFor("data", TalrafenWorkspace.Module(module.ModuleId).DirectoryName, "secure");
				// The real secure directory is created through MigrationPrivateDirectories before
				// commit, but only for modules whose candidate has one.
				if (Directory.Exists(candidate.PathFor("data", TalrafenWorkspace.Module(module.ModuleId).DirectoryName, "secure"))) MigrationPrivateDirectories.Create(imported);
			}
			new MigrationTransaction(_workspace).Commit(id, candidate.Root, data);
		}
		finally
		{
			foreach (var lockHandle in locks) lockHandle.Dispose();
		}
		return new LegacyMigrationResult(id, _workspace.PathFor("data", "EvreNix", "migrations", id + ".json"), installation.Modules.Select(m => m.ModuleId).ToArray());
	}

	/// <summary>
	/// Blocks on nothing: the import lock and the config lock of every known module are opened
	/// exclusively, and any holder makes this throw.
	/// </summary>
	public void Recover()
	{
		using var importLock = new FileStream(_workspace.PathFor("transactions", "legacy-import.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		var locks = new List<FileStream>();
		try
		{
			foreach (var module in TalrafenWorkspace.Modules.OrderBy(m => m.Id)) locks.Add(new FileStream(_workspace.PathFor("transactions", "config-" + module.Id + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
			new MigrationTransaction(_workspace).Recover();
		}
		finally
		{
			foreach (var lockHandle in locks) lockHandle.Dispose();
		}
	}

	/// <summary>
	/// An explicit DiscoveredFiles list is used as-is after path checks. Otherwise the
	/// configuration directory is walked recursively.
	/// </summary>
	private static IEnumerable<string> SourceFiles(LegacyModuleSource module)
	{
		if (module.DiscoveredFiles is not null)
		{
			foreach (var file in module.DiscoveredFiles) { LegacyInstallDetector.CheckPath(file); yield return file; }
			yield break;
		}

		var count = 0;
		foreach (var file in LegacyMigrationCoordinator.EnumerateFiles(module.ConfigurationDirectory))
		{
			var relative = Path.GetRelativePath(module.ConfigurationDirectory, file);
			// The limit below counts files before the CyviVel extension filter, but after these
			// excluded folders are skipped.
			if (module.ModuleId == "cyvivel" && relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(p => p is "CameraCapture_2.1.0" or "Tools")) continue;
			// The 10001st counted file throws, so pointing at a large directory fails fast.
			if (++count > 10000) throw new IOException("迁移来源文件过多，请选择更具体的程序目录。");
			// Install .exe and .dll pairs must never be imported as its config.
			if (module.ModuleId != "cyvivel" || new[] { ".json", ".db", ".lic", ".txt" }.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
			yield return file;
		}
	}

	/// <summary>
	/// Yields the three fixed user files that exist, then every file under pending_training_uploads
	/// at any depth.
	/// </summary>
	private static IEnumerable<string> EnumerateUserFiles(string root)
	{
		foreach (var file in new[] { "machine_identity.json", "preferences.json", "activation.dat" })
		{
			var path = Path.Combine(root, file);
			if (File.Exists(path)) yield return path;
		}
		foreach (var file in LegacyMigrationCoordinator.EnumerateFiles(Path.Combine(root, "pending_training_uploads"))) yield return file;
	}

	private static IEnumerable<string> EnumerateFiles(string root)
	{
		// A missing root yields nothing. Files of each directory come before its subdirectories,
		// and every path is checked before it is yielded.
		if (!Directory.Exists(root)) yield break;
		LegacyInstallDetector.CheckPath(root);
		foreach (var file in Directory.EnumerateFiles(root)) { LegacyInstallDetector.CheckPath(file); yield return file; }
		foreach (var directory in Directory.EnumerateDirectories(root)) { LegacyInstallDetector.CheckPath(directory); foreach (var file in LegacyMigrationCoordinator.EnumerateFiles(directory)) yield return file; }
	}

	/// <summary>
	/// Matches processes by executable name, then compares full paths case-insensitively. A
	/// same-named process whose main module cannot be read is ignored rather than treated as
	/// running.
	/// </summary>
	private static void EnsureNotRunning(string executable)
	{
		if (string.IsNullOrWhiteSpace(executable)) return;
		foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
			using (process)
			{
				string? actualPath = null;
				try { actualPath = process.MainModule?.FileName; }
				catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
				if (actualPath is not null && Path.GetFullPath(actualPath).Equals(Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase))
					throw new InvalidOperationException("旧程序仍在运行，请先关闭后再导入：" + Path.GetFileName(executable));
			}
	}

	/// <summary>
	/// Copies a module's discovered files into the candidate's staging area in the layout its
	/// adapter expects. It returns the folder for CyviVel and a placeholder executable path for the
	/// other modules.
	/// </summary>
	private static string PrepareFolderInput(TalrafenWorkspace candidate, LegacyModuleSource module)
	{
		var root = candidate.PathFor("staging", "legacy-folder-input", module.ModuleId);
		Directory.CreateDirectory(root);
		foreach (var file in module.DiscoveredFiles ?? [])
		{
			if (module.ModuleId == "cyvivel" && !TalrafenWorkspace.Within(file, module.ConfigurationDirectory)) continue;
			var name = Path.GetFileName(file);
			// For BallMachine, only the three known configuration files are staged.
			if (module.ModuleId == "ballmachine" && !new[] { "config.json", "tcp_config.json", "modes.json" }.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
			var trackerStore = module.ModuleId == "balltracker" && new[] { "balltracker.db", "balltracker.lic", "balltracker_config.json" }.Contains(name, StringComparer.OrdinalIgnoreCase);
			// CyviVel keeps its relative layout, tracker store files go under "Talrafen Ai/config",
			// and everything else is flattened into the root.
			var destination = module.ModuleId == "cyvivel" ? Path.Combine(root, Path.GetRelativePath(module.ConfigurationDirectory, file)) : trackerStore ? Path.Combine(root, "Talrafen Ai", "config", name) : Path.Combine(root, name);
			Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
			CyviVelConfiguration.CopyFile(file, destination);
		}
		if (module.ModuleId == "cyvivel") return root;
		// Any module other than balltracker gets the BallMachine file name.
		var executable = Path.Combine(root, module.ModuleId == "balltracker" ? "BallTracker.exe" : "BallMachine.WinForms.exe");
		// The file exists only so that the path is real. Adapters use its directory, and its text
		// warns against running it.
		File.WriteAllText(executable, "Legacy configuration location marker. Never execute.");
		return executable;
	}
}
