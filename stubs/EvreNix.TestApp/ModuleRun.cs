internal static class ModuleRun
{
    public static int Run(string[] args)
    {
        StartupReport.Write(args);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
