/*
 * Runs InstallerSetup's file work against a temporary root that each test creates and Dispose
 * deletes, with the install and data folders as subfolders passed in explicitly. Install() repeats
 * the window's install steps without shortcuts or the registry: it checks the choices, builds a
 * payload.zip beside a fake exe folder, extracts it and writes install.json. The other tests build
 * on it to check overwriting, the recorded JSON, the validation order, phone rules and finding and
 * removing an install.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Xunit;

namespace TorreRex.Installer.Tests;

public sealed class InstallerSetupTests : IDisposable
{
    /// <summary>
    /// Passes every Check rule as a server install except the empty InstallFolder, which each test
    /// replaces through a with-copy.
    /// </summary>
    private static readonly InstallChoices Good = new(
        "el", "server", "", "8080", "", "Maria Papadopoulou", "maria@example.com", "(+30) 690-123-4567",
        "maria", "Secret#2026", "Secret#2026");

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torrerex-").FullName;
    private string InstallFolder => Path.Combine(_root, "Programs", "TorreRex");
    private string DataFolder => Path.Combine(_root, "AppData", "TorreRex");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>The window's install steps: checks, payload beside the exe, files, install.json.</summary>
    private InstallChoices Install()
    {
        var choices = Good with { InstallFolder = InstallFolder };
        Assert.Null(InstallerSetup.Check(choices));
        string exeFolder = Path.Combine(_root, "setup");
        Directory.CreateDirectory(exeFolder);
        // The using scopes close the archive before FindPayload opens it, because a zip is only
        // complete once disposed.
        using (var zip = ZipFile.Open(Path.Combine(exeFolder, "payload.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("TorreRex.exe").Open()))
            writer.Write("new build");
        using Stream? payload = InstallerSetup.FindPayload(exeFolder);
        Assert.NotNull(payload);
        InstallerSetup.ExtractPayload(payload, choices.InstallFolder);
        InstallerSetup.WriteInstallJson(choices, DataFolder);
        return choices;
    }

    [Fact]
    public void InstallExtractsThePayloadAndRecordsTheChoicesWithoutThePassword()
    {
        // An existing older file proves that extraction overwrites instead of failing on the
        // clash.
        Directory.CreateDirectory(InstallFolder);
        File.WriteAllText(Path.Combine(InstallFolder, "TorreRex.exe"), "old build");

        var choices = Install();

        Assert.Equal("new build", File.ReadAllText(Path.Combine(InstallFolder, "TorreRex.exe")));
        string json = File.ReadAllText(Path.Combine(DataFolder, "install.json"));
        JsonNode install = JsonNode.Parse(json)!;
        Assert.Equal("3.4.2", (string?)install["version"]);
        Assert.Equal("el", (string?)install["language"]);
        Assert.Equal("server", (string?)install["type"]);
        Assert.Equal(InstallFolder, (string?)install["installFolder"]);
        // The port is stored as a JSON number, parsed from the form text.
        Assert.Equal(8080, (int?)install["serverPort"]);
        // For a server the URL is null and WhenWritingNull leaves the property out.
        Assert.Null(install["serverUrl"]);
        Assert.Equal("maria", (string?)install["admin"]!["username"]);
        // PBKDF2 is asked for 32 bytes, so the Base64 hash decodes to exactly that length.
        Assert.Equal(32, Convert.FromBase64String((string)install["admin"]!["passwordHash"]!).Length);
        Assert.DoesNotContain(choices.Password, json);
    }

    [Fact]
    public void CheckReportsTheFirstRuleThatFails()
    {
        var ok = Good with { InstallFolder = InstallFolder };
        Assert.Equal("requiredFields", InstallerSetup.Check(ok with { Email = " " }));
        // 65536 is above the port range and counts as a missing port, so the result is
        // requiredFields, not a separate rule.
        Assert.Equal("requiredFields", InstallerSetup.Check(ok with { ServerPort = "65536" }));
        Assert.Equal("requiredFields", InstallerSetup.Check(ok with { ServerPort = "http" }));
        // Switching to client needs a URL, which Good leaves empty; the port then no longer
        // counts.
        Assert.Equal("requiredFields", InstallerSetup.Check(ok with { Type = "client" }));
        Assert.Null(InstallerSetup.Check(ok with { Type = "client", ServerPort = "", ServerUrl = "https://torrerex.local" }));
        Assert.Null(InstallerSetup.Check(ok with { Type = "standalone", ServerPort = "" }));
        // "Short#1" is 7 characters, one below the minimum of 8.
        Assert.Equal("passwordMin", InstallerSetup.Check(ok with { Password = "Short#1", ConfirmPassword = "Short#1" }));
        Assert.Equal("passwordMismatch", InstallerSetup.Check(ok with { ConfirmPassword = "Secret#2027" }));
        Assert.Equal("phoneInvalid", InstallerSetup.Check(ok with { Phone = "210 123 4567" }));
    }

    [Theory]
    [InlineData("(+30) 690-123-4567", true)]
    [InlineData("0030 6901234567", true)]
    [InlineData("6981234567", true)]
    [InlineData("2101234567", false)]
    [InlineData("690123456", false)]
    [InlineData("+31 6901234567", false)]
    public void GreekMobileNumbers(string phone, bool valid) => Assert.Equal(valid, InstallerSetup.IsGreekMobile(phone));

    [Fact]
    public void NoPayloadBesideTheExeAndNoneEmbeddedIsMissing() => Assert.Null(InstallerSetup.FindPayload(_root));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UninstallFindsTheInstallationAndRemovesIt(bool deleteData)
    {
        Install();

        string? folder = InstallerSetup.FindInstallation(DataFolder);
        Assert.Equal(InstallFolder, folder);
        InstallerSetup.RemoveInstallation(folder!, DataFolder, deleteData);

        Assert.False(Directory.Exists(InstallFolder));
        // install.json remains exactly when the data folder was kept.
        Assert.Equal(!deleteData, File.Exists(Path.Combine(DataFolder, "install.json")));
    }

    [Fact]
    public void NotInstalledWithoutInstallJsonOrWhenItsFolderIsGone()
    {
        Assert.Null(InstallerSetup.FindInstallation(DataFolder));
        Install();
        // install.json still exists, but a missing folder alone makes the lookup report no
        // installation.
        Directory.Delete(InstallFolder, recursive: true);
        Assert.Null(InstallerSetup.FindInstallation(DataFolder));
    }
}
