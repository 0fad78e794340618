namespace WinMX.Core;

/// <summary>The live ignore list, shared between the UI and the sessions; safe to use from any thread.</summary>
public sealed class WpnIgnoredUsers
{
    readonly object gate = new();
    HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The comparable form of a login: colour codes, control characters and outer spaces removed.</summary>
    public static string Normalize(string login) =>
        new string([.. string.Concat(ChatColours.Parse(login ?? "").Select(run => run.Text)).Where(c => !char.IsControl(c))]).Trim();

    public void Set(IEnumerable<string> logins)
    {
        var replacement = new HashSet<string>(logins.Select(Normalize).Where(name => name.Length > 0), StringComparer.OrdinalIgnoreCase);
        lock (gate) names = replacement;
    }

    public bool Contains(string login)
    {
        string name = Normalize(login);
        lock (gate) return names.Contains(name);
    }
}

/// <summary>The saved Hotlist: contact screen names and the last address known for each.</summary>
public static class HotlistContacts
{
    public const int Limit = 100;

    /// <summary>Trimmed names of 1 to 80 characters without control characters, each once (ignoring case), first kept, at most 100.</summary>
    public static string[] Normalize(IEnumerable<string>? names) =>
        [.. (names ?? []).Select(name => (name ?? "").Trim()).Where(name => name.Length is > 0 and <= 80 && !name.Any(char.IsControl))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(Limit)];

    /// <summary>One complete route per saved contact, the first given winning.</summary>
    public static WpnRecipient[] NormalizeRoutes(IEnumerable<string> contacts, IEnumerable<WpnRecipient>? routes)
    {
        var saved = new HashSet<string>(Normalize(contacts), StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return [.. (routes ?? []).Where(route => route is { IsComplete: true })
            .Where(route => ChatUsername.ScreenName(WpnIgnoredUsers.Normalize(route.Name)) is var contact && saved.Contains(contact) && seen.Add(contact))];
    }
}
