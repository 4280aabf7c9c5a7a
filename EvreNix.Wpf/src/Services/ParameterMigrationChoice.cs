namespace EvreNix.Wpf.Services;

/// <summary>
/// Cancel is the default value, so closing the preview window without a button means cancel.
/// </summary>
public enum ParameterMigrationChoice
{
    Cancel = 0,
    UseImported,
    KeepCurrent
}
