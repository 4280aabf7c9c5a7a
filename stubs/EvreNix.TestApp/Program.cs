// Stand-in for a training module (BallTracker, BallMachine or the CyviVel game): the module side of
// the manager's calls, not the module itself. `--ota-*` commands answer the configuration adapters;
// otherwise it runs as a launched module.
return args.Any(a => a.StartsWith("--ota-", StringComparison.Ordinal)) ? OtaCommands.Run(args) : ModuleRun.Run(args);
