namespace EvreNix.Windows;

/// <summary>Windows 对现有原版管理器的非破坏迁移。</summary>
public sealed record LegacyMigrationResult(string TaskId, string ReportPath, IReadOnlyList<string> Modules);
