namespace TorreRex.Installer;

using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>What the install form gathers; Type is "standalone", "server" or "client".</summary>
internal sealed record InstallChoices(
    string Language, string Type, string InstallFolder, string ServerPort, string ServerUrl, string FullName,
    string Email, string Phone, string Username, string Password, string ConfirmPassword);

/// <summary>The install and uninstall work behind the window: checks, payload, files, install.json.</summary>
internal static class InstallerSetup
{
    public const string Version = "3.4.2";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TorreRex";

    public static string DefaultInstallFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TorreRex");

    /// <summary>%AppData%\TorreRex: install.json and the records.</summary>
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreRex");

    private static string[] ShortcutPaths =>
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TorreRex.lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "TorreRex.lnk"),
    ];

    /// <summary>
    /// The text key of the first rule that fails, or null when the choices may be installed. The port
    /// counts only for a server and the URL only for a client; a port outside 1-65535 counts as empty.
    /// </summary>
    public static string? Check(InstallChoices c)
    {
        bool portMissing = !int.TryParse(c.ServerPort, out int port) || port < 1 || port > 65535;
        if (new[] { c.InstallFolder, c.FullName, c.Email, c.Phone, c.Username, c.Password, c.ConfirmPassword }.Any(string.IsNullOrWhiteSpace)
            || (c.Type == "server" && portMissing) || (c.Type == "client" && string.IsNullOrWhiteSpace(c.ServerUrl)))
            return "requiredFields";
        if (c.Password.Length < 8) return "passwordMin";
        if (c.Password != c.ConfirmPassword) return "passwordMismatch";
        return IsGreekMobile(c.Phone) ? null : "phoneInvalid";
    }

    /// <summary>
    /// Ten digits starting with 69, after an optional +30 or 0030; spaces, dashes and brackets are
    /// ignored, so "(+30) 690-123-4567" passes.
    /// </summary>
    public static bool IsGreekMobile(string phone) =>
        Regex.IsMatch(Regex.Replace(phone, @"[\s()-]", ""), @"^(\+30|0030)?69\d{8}$");

    /// <summary>payload.zip beside the installer's exe, else the one embedded at build time, else null.</summary>
    public static Stream? FindPayload(string exeFolder)
    {
        string beside = Path.Combine(exeFolder, "payload.zip");
        return File.Exists(beside) ? File.OpenRead(beside) : typeof(InstallerSetup).Assembly.GetManifestResourceStream("payload.zip");
    }

    public static void ExtractPayload(Stream payload, string installFolder)
    {
        Directory.CreateDirectory(installFolder);
        ZipFile.ExtractToDirectory(payload, installFolder, overwriteFiles: true);
    }

    /// <summary>
    /// Writes install.json into the data folder. The password is kept only as a salted
    /// PBKDF2-SHA256 hash (100,000 iterations), never in plain text.
    /// </summary>
    public static void WriteInstallJson(InstallChoices c, string dataFolder)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(c.Password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        var install = new
        {
            version = Version,
            language = c.Language,
            type = c.Type,
            installFolder = c.InstallFolder,
            serverPort = c.Type == "server" ? int.Parse(c.ServerPort) : (int?)null,
            serverUrl = c.Type == "client" ? c.ServerUrl : null,
            admin = new
            {
                fullName = c.FullName,
                email = c.Email,
                phone = c.Phone,
                username = c.Username,
                passwordSalt = Convert.ToBase64String(salt),
                passwordHash = Convert.ToBase64String(hash),
            },
        };
        Directory.CreateDirectory(dataFolder);
        File.WriteAllText(Path.Combine(dataFolder, "install.json"), JsonSerializer.Serialize(install,
            new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull }));
    }

    /// <summary>The install folder named in the data folder's install.json, or null when there is none or it is gone.</summary>
    public static string? FindInstallation(string dataFolder)
    {
        string file = Path.Combine(dataFolder, "install.json");
        if (!File.Exists(file)) return null;
        string? folder = JsonNode.Parse(File.ReadAllText(file))?["installFolder"]?.GetValue<string>();
        return Directory.Exists(folder) ? folder : null;
    }

    /// <summary>Deletes the install folder, and the data folder only when deleteData is set.</summary>
    public static void RemoveInstallation(string installFolder, string dataFolder, bool deleteData)
    {
        Directory.Delete(installFolder, recursive: true);
        if (deleteData && Directory.Exists(dataFolder)) Directory.Delete(dataFolder, recursive: true);
    }

    /// <summary>Desktop and Start Menu shortcuts to TorreRex.exe, made through the Windows Script Host.</summary>
    public static void CreateShortcuts(string installFolder)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        foreach (string path in ShortcutPaths)
        {
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = Path.Combine(installFolder, "TorreRex.exe");
            link.WorkingDirectory = installFolder;
            link.Save();
        }
    }

    /// <summary>The per-user entry under Apps and Features; uninstalling runs this installer with --uninstall.</summary>
    public static void WriteUninstallEntry(string installFolder, string installerPath)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "TorreRex");
        key.SetValue("DisplayVersion", Version);
        key.SetValue("InstallLocation", installFolder);
        key.SetValue("UninstallString", $"\"{installerPath}\" --uninstall");
    }

    public static void RemoveShortcutsAndUninstallEntry()
    {
        foreach (string path in ShortcutPaths) File.Delete(path);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
    }
}
