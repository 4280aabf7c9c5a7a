using System.Windows.Forms;

namespace WatchdogSystem;

/// <summary>
/// Common base of the manager's configuration dialogs; each form sets its own colours and fonts.
/// </summary>
public class ThemedForm : Form
{
}
