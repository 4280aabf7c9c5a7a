using EvreNix.Windows;
using WatchdogSystem;

// The dialogs share one backup folder (read once) and one display, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvreNix.Windows.Tests;

static class Ui
{
    static Ui() =>
        RuntimeEnvironment.Current = new RuntimeEnvironment(Path.Combine(Path.GetTempPath(), "evrenix-tests", "backups"));

    public static string BackupRoot => RuntimeEnvironment.Current.BackupDirectory;

    /// <summary>A fresh folder holding the given files (name, JSON); returns their paths in order.</summary>
    public static string[] Files(params (string Name, string Json)[] files)
    {
        var dir = Path.Combine(Path.GetTempPath(), "evrenix-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return files.Select(f => { var p = Path.Combine(dir, f.Name); File.WriteAllText(p, f.Json); return p; }).ToArray();
    }

    public static JsonObject Read(string path) => (JsonObject)JsonNode.Parse(File.ReadAllText(path))!;

    /// <summary>
    /// Runs act while a WinForms timer answers the modal dialogs it opens: message boxes are closed, any other
    /// dialog goes to answer. Returns every text that passed through UiText.
    /// </summary>
    public static List<string> Run(Action act, Action<Form>? answer = null)
    {
        var texts = new List<string>();
        var seen = new HashSet<Form>();
        UiText.Translator = t => { texts.Add(t); return t; };
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
            {
                if (!seen.Add(f)) continue;
                if (f.GetType().Name == "MessageBoxForm") f.Close();
                else answer?.Invoke(f);
            }
        };
        timer.Start();
        try { act(); }
        finally { timer.Stop(); UiText.Translator = t => t; }
        return texts;
    }

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        All(root).OfType<T>().First(match);

    public static IEnumerable<Control> All(Control c) =>
        c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    public static TextBox Box(Control root, string text) => Find<TextBox>(root, t => t.Text == text);

    public static void Click(Control root, string text) => Find<Button>(root, b => b.Text == text).PerformClick();
}
