using WatchdogSystem;

// The manager's part of the configuration dialogs: set the backup folder, then open the editor for one
// module (with all three modules' file sets, so linked values sync) or the parameter-sync dialog.
// Usage: ConfigDialogs.exe (edit BallTracker|BallMachine|CyviVel | sync) <BallTracker.json> <BallMachine.json> <CyviVel.json>
string[] modules = ["BallTracker", "BallMachine", "CyviVel"];
var edit = args.Length == 5 && args[0] == "edit" ? Array.IndexOf(modules, args[1]) : -1;
if (edit < 0 && !(args.Length == 4 && args[0] == "sync"))
{
    Console.Error.WriteLine("usage: ConfigDialogs.exe (edit BallTracker|BallMachine|CyviVel | sync) <BallTracker.json> <BallMachine.json> <CyviVel.json>");
    return 2;
}

var files = args.Skip(args.Length - 3).Select(Path.GetFullPath).ToArray();
RuntimeEnvironment.Current = new RuntimeEnvironment(
    Path.Combine(Path.GetDirectoryName(files[0])!, "config-backups"));

// One file per module, labelled by its file name, at the module's index in the linked rules.
var sets = files.Select((path, i) => new AppConfigFileSet
{
    AppIndex = i,
    AppName = modules[i],
    ConfigFiles = [(Path.GetFileName(path), path)]
}).ToList();

Application.EnableVisualStyles();
if (edit < 0)
{
    Application.Run(new SyncParamsForm(
        sets[0].ConfigFiles, modules[0], sets[1].ConfigFiles, modules[1], sets[2].ConfigFiles, modules[2]));
}
else
{
    Application.Run(new ConfigEditorForm(modules[edit], sets[edit].ConfigFiles,
        isBallTracker: edit == 0, appIndex: edit, allConfigSets: sets));
}
return 0;
