/*
 * Starts the installer by showing the main window, which receives whether any command-line
 * argument equals "--uninstall", ignoring case; LanguageOption pairs a language code with a
 * display name.
 */
using System.Windows;

namespace TorreRex.Installer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var win = new MainWindow(e.Args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)));
        MainWindow = win;
        win.Show();
    }
}

public sealed class LanguageOption
{
    public LanguageOption(string code, string nativeName) { Code = code; NativeName = nativeName; }
    public string Code { get; }
    public string NativeName { get; }
    /// <summary>
    /// Lists and combo boxes show the native name through this override.
    /// </summary>
    public override string ToString() => NativeName;
}
