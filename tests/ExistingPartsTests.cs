/*
 * Checks the lookups of the language table and the IBAN helpers only through their results: the
 * fallbacks for unknown codes and keys, and IBAN validation, bank names and grouping.
 */
using Xunit;

namespace TorreRex.Installer.Tests;

public class InstallerLanguagesTests
{
    /// <summary>
    /// Expected: an unlisted, blank or null code gives English, an unknown key comes back as
    /// itself, and "DE" with "FinishTitle" still finds the German text, so neither the code nor the
    /// key is matched case-sensitively.
    /// </summary>
    [Theory]
    [InlineData("el", "install", "Εγκατάσταση")]
    [InlineData("de", "installFailed", "Installation failed:")]
    [InlineData("xx", "install", "Install")]
    [InlineData(" ", "install", "Install")]
    [InlineData(null, "install", "Install")]
    [InlineData("fr", "noSuchKey", "noSuchKey")]
    [InlineData("DE", "FinishTitle", "Installation abgeschlossen")]
    public void GetFallsBackToEnglishThenTheKey(string? code, string key, string expected) =>
        Assert.Equal(expected, InstallerLanguages.Get(code, key));

    /// <summary>
    /// A listed code gives its native name whatever its case, an unlisted code comes back
    /// unchanged, and null gives English.
    /// </summary>
    [Fact]
    public void NativeNameOfAListedUnknownOrMissingCode()
    {
        Assert.Equal("Ελληνικά", InstallerLanguages.NativeNameOf("EL"));
        Assert.Equal("xx", InstallerLanguages.NativeNameOf("xx"));
        Assert.Equal("English", InstallerLanguages.NativeNameOf(null));
    }
}

public class InstallerIbanTests
{
    /// <summary>
    /// The first case shows that lower case, spaces and dashes are accepted; changed check digits
    /// or one digit too few must fail.
    /// </summary>
    [Theory]
    [InlineData("gr16 0110-1250 0000 0001 2300 695", true)]
    [InlineData("GR17 0110 1250 0000 0001 2300 695", false)]
    [InlineData("GR16 0110 1250 0000 0001 2300 69", false)]
    [InlineData("US64 SVBK US6S 3300 9673 8637", false)]
    public void IsValid(string iban, bool valid) => Assert.Equal(valid, InstallerIban.IsValid(iban));

    /// <summary>
    /// An unlisted Greek bank is named with its three-digit code, a German IBAN with four digits,
    /// and an IBAN too short to hold a bank code gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("GR16 0110 1250 0000 0001 2300 695", "National Bank of Greece")]
    [InlineData("GR16 0980 1250 0000 0001 2300 695", "Greek bank (098)")]
    [InlineData("DE89 3704 0044 0532 0130 00", "Bank code 3704")]
    [InlineData("DE89 370", "")]
    public void BankName(string iban, string expected) => Assert.Equal(expected, InstallerIban.BankName(iban));

    /// <summary>
    /// Upper-cases, drops the dash and regroups the characters by four, leaving the shorter group
    /// last.
    /// </summary>
    [Fact]
    public void FormatGroupsByFour() =>
        Assert.Equal("GR16 0110 1250 0000 0001 2300 695", InstallerIban.Format("gr16-01101250000000012300695"));
}
