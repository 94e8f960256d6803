/*
 * Checks IBANs against per-country lengths and the mod-97 checksum, derives a bank label and
 * groups characters in fours for display. Every public method first normalizes the input by
 * dropping non-alphanumerics and uppercasing, so spaced or lowercase input is accepted.
 */
namespace TorreRex.Installer;

using System.Text;

/// <summary>IBAN validation + bank identification.</summary>
internal static class InstallerIban
{
    private static readonly Dictionary<string, int> Lengths = new(StringComparer.OrdinalIgnoreCase)
    {
        ["AT"] = 20, ["BE"] = 16, ["BG"] = 22, ["HR"] = 21, ["CY"] = 28, ["CZ"] = 24, ["DK"] = 18,
        ["EE"] = 20, ["FI"] = 18, ["FR"] = 27, ["DE"] = 22, ["GR"] = 27, ["HU"] = 28, ["IE"] = 22,
        ["IT"] = 27, ["LV"] = 21, ["LT"] = 20, ["LU"] = 20, ["MT"] = 31, ["NL"] = 18, ["PL"] = 28,
        ["PT"] = 25, ["RO"] = 24, ["SK"] = 24, ["SI"] = 19, ["ES"] = 24, ["SE"] = 24, ["NO"] = 15,
        ["CH"] = 21, ["GB"] = 22, ["TR"] = 26,
    };

    private static readonly Dictionary<string, string> GreekBanks = new()
    {
        ["011"] = "National Bank of Greece", ["014"] = "Alpha Bank", ["016"] = "Eurobank", ["017"] = "Piraeus Bank",
        ["018"] = "Attica Bank", ["019"] = "Pancretan Bank", ["026"] = "HSBC Greece", ["034"] = "Optima Bank",
        ["036"] = "Aegean Baltic Bank", ["040"] = "Praxia Bank", ["045"] = "Viva Payments", ["080"] = "Geniki Bank",
        ["089"] = "Motor Oil Bank", ["099"] = "Cooperative Bank",
    };

    public static string Normalize(string raw) => new string((raw ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    public static bool IsValid(string raw)
    {
        string s = Normalize(raw);
        // Fails before the checksum when the input is too short, the country is not in the table,
        // or the length differs, e.g. GR must have 27 characters.
        if (s.Length < 5 || !Lengths.TryGetValue(s[..2], out int expected) || s.Length != expected) return false;
        // The checksum needs the country code and check digits moved to the end.
        string rearranged = s[4..] + s[..4];
        var digits = new StringBuilder();
        foreach (char c in rearranged)
        {
            // Each letter becomes a two-digit number, A as 10 through Z as 35.
            if (char.IsDigit(c)) digits.Append(c);
            else if (char.IsLetter(c)) digits.Append(c - 'A' + 10);
            else return false;
        }
        int mod = 0;
        // Reduces one digit at a time so the remainder stays below 97 instead of parsing a huge
        // number.
        foreach (char c in digits.ToString()) mod = (mod * 10 + (c - '0')) % 97;
        return mod == 1;
    }

    public static string BankName(string raw)
    {
        string s = Normalize(raw);
        // Greek bank codes are the three characters after the check digits; unknown codes are
        // shown raw, other countries get four characters, or empty.
        if (s.StartsWith("GR") && s.Length >= 7)
            return GreekBanks.TryGetValue(s.Substring(4, 3), out string? name) ? name : $"Greek bank ({s.Substring(4, 3)})";
        return s.Length >= 8 ? $"Bank code {s.Substring(4, 4)}" : "";
    }

    public static string Format(string raw)
    {
        string s = Normalize(raw);
        var groups = new List<string>();
        // The last group may be shorter: 27 characters give six groups of four and one of three.
        for (int i = 0; i < s.Length; i += 4) groups.Add(s.Substring(i, Math.Min(4, s.Length - i)));
        return string.Join(" ", groups);
    }
}
