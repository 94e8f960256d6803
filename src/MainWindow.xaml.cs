/*
 * A WPF wizard window that runs in install or uninstall mode, set once by the constructor flag,
 * which picks the visible panel and the title key. Install_Click turns the form into
 * InstallChoices, stops on the first failed InstallerSetup.Check rule, and then runs these steps
 * in order, each off the UI thread with a status text before it: find the payload, extract it,
 * make shortcuts, and write install.json and the uninstall entry. Uninstall_Click locates the
 * install through install.json and removes the shortcuts, the registry entry, the files and, if
 * the box is checked, the data folder. All texts come from InstallerLanguages by an element's Tag
 * key, so changing the language relabels the whole logical tree.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace TorreRex.Installer;

/// <summary>
/// The wizard window, in install or uninstall mode. It gathers input, shows texts and leaves the
/// work to InstallerSetup.
/// </summary>
public partial class MainWindow : Window
{
    private readonly bool _uninstall;

    public MainWindow(bool uninstall)
    {
        InitializeComponent();
        _uninstall = uninstall;
        InstallPanel.Visibility = uninstall ? Visibility.Collapsed : Visibility.Visible;
        UninstallPanel.Visibility = uninstall ? Visibility.Visible : Visibility.Collapsed;
        // Defaults to a per-user folder under LocalApplicationData, so no machine-wide location is
        // used unless the user browses to one.
        InstallFolderBox.Text = InstallerSetup.DefaultInstallFolder;
        LanguageBox.ItemsSource = InstallerLanguages.All;
        // Starts on the system's UI language where it is listed, else English; this labels the window.
        string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // First throws InvalidOperationException if the language list has no "en" entry, so
        // English must always be listed.
        LanguageBox.SelectedItem = InstallerLanguages.All.FirstOrDefault(l => l.Code == system)
                                   ?? InstallerLanguages.All.First(l => l.Code == "en");
    }

    /// <summary>
    /// Assumes an item is selected; a null SelectedItem casts to null and then throws on .Code.
    /// </summary>
    private string LanguageCode => ((LanguageOption)LanguageBox.SelectedItem).Code;

    private string Text(string key) => InstallerLanguages.Get(LanguageCode, key);

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Title = Text(_uninstall ? "uninstallTitle" : "title");
        Relabel(this);
    }

    /// <summary>Gives every element whose Tag is a text key that text in the chosen language.</summary>
    private void Relabel(object element)
    {
        // HeaderedContentControl is tested before ContentControl because it derives from it; in
        // the other order a header would be written into Content instead.
        if (element is FrameworkElement { Tag: string key })
        {
            if (element is TextBlock block) block.Text = Text(key);
            else if (element is HeaderedContentControl headered) headered.Header = Text(key);
            else if (element is ContentControl control) control.Content = Text(key);
        }
        // Children are taken as object because logical children can be plain strings, which end
        // the recursion at the type check.
        if (element is DependencyObject node)
            foreach (object child in LogicalTreeHelper.GetChildren(node)) Relabel(child);
    }

    private void SetStatus(string key)
    {
        // Keeping the key in Tag lets Relabel translate the current status again when the language
        // changes later.
        StatusText.Tag = key;
        StatusText.Text = Text(key);
    }

    private void ShowError(string message) => MessageBox.Show(this, message, Text("error"), MessageBoxButton.OK, MessageBoxImage.Error);

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(this) == true) InstallFolderBox.Text = dialog.FolderName;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // When neither the server nor the client radio is checked, the type falls back to
        // "standalone".
        string type = ServerRadio.IsChecked == true ? "server" : ClientRadio.IsChecked == true ? "client" : "standalone";
        var choices = new InstallChoices(LanguageCode, type, InstallFolderBox.Text, ServerPortBox.Text, ServerUrlBox.Text,
            FullNameBox.Text, EmailBox.Text, PhoneBox.Text, UsernameBox.Text, PasswordBox.Password, ConfirmPasswordBox.Password);
        if (InstallerSetup.Check(choices) is string rule)
        {
            ShowError(Text(rule));
            return;
        }
        // Disabled so the button can't start a second run during the awaits; finally turns it back
        // on, also after the early return for a missing payload.
        InstallButton.IsEnabled = false;
        try
        {
            SetStatus("statusPreparing");
            using Stream? payload = InstallerSetup.FindPayload(AppContext.BaseDirectory);
            if (payload == null)
            {
                ShowError(Text("payloadMissing") + Environment.NewLine + Text("payloadHint"));
                return;
            }
            SetStatus("statusFiles");
            // After each await the code continues on the UI thread, so SetStatus can change
            // controls between the steps.
            await Task.Run(() => InstallerSetup.ExtractPayload(payload, choices.InstallFolder));
            SetStatus("statusShortcuts");
            await Task.Run(() => InstallerSetup.CreateShortcuts(choices.InstallFolder));
            SetStatus("statusConfig");
            await Task.Run(() =>
            {
                InstallerSetup.WriteInstallJson(choices, InstallerSetup.DataFolder);
                // The running installer's own path becomes the uninstall command, so it must stay
                // where it is for Apps and Features to reach it.
                InstallerSetup.WriteUninstallEntry(choices.InstallFolder, Environment.ProcessPath!);
            });
            // Finish_Click later reads this text to know which folder to launch from.
            InstalledFolderText.Text = choices.InstallFolder;
            InstallPanel.Visibility = Visibility.Collapsed;
            FinishPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            // Steps that already finished are not undone, so extracted files or shortcuts can
            // remain after a failure.
            ShowError(Text("installFailed") + " " + ex.Message);
        }
        finally
        {
            InstallButton.IsEnabled = true;
        }
    }

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        if (StartAppBox.IsChecked == true)
        {
            string folder = InstalledFolderText.Text;
            Process.Start(new ProcessStartInfo(Path.Combine(folder, "TorreRex.exe")) { UseShellExecute = true, WorkingDirectory = folder });
        }
        Close();
    }

    private async void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes, including closing the box, cancels without changing anything.
        if (MessageBox.Show(this, Text("confirmUninstall"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        UninstallButton.IsEnabled = false;
        try
        {
            string? folder = InstallerSetup.FindInstallation(InstallerSetup.DataFolder);
            if (folder == null)
            {
                ShowError(Text("notInstalled"));
                return;
            }
            SetStatus("statusRemoving");
            // Read here on the UI thread, because the worker lambda must not touch controls.
            bool deleteData = DeleteDataBox.IsChecked == true;
            await Task.Run(() =>
            {
                // Shortcuts and the registry entry go first, and the files after them.
                InstallerSetup.RemoveShortcutsAndUninstallEntry();
                InstallerSetup.RemoveInstallation(folder, InstallerSetup.DataFolder, deleteData);
            });
            MessageBox.Show(this, Text("uninstallDone"), Text("success"), MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            ShowError(Text("uninstallFailed") + " " + ex.Message);
        }
        finally
        {
            UninstallButton.IsEnabled = true;
        }
    }
}
