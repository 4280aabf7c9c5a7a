namespace EvreNix.Core.Models;

/// <summary>The state a module card shows.</summary>
public enum ModuleStatus { Configured, Running, Error }
