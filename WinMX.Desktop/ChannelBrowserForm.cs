/*
 * Shows three groups of rooms in one list view, which Fill rebuilds whenever the filter, the
 * hosted room, the favourites or the fetched list changes. FetchAsync calls the supplied fetch
 * function, adds rooms as they are reported, then replaces them with the final de-duplicated list.
 * Each fetch owns a CancellationTokenSource kept in fetching, so a newer fetch or a disconnect
 * makes an older one stop updating the page. Favourites are loaded from a JSON file at
 * construction and saved after each change. Joining, hosting and closing go to the owner through
 * events.
 */
using System.ComponentModel;
using System.Net.Sockets;
using System.Text.Json;
using WinMX.Core;

namespace WinMX.Desktop;

/// <summary>
/// The channel list page: this client's hosted room, the saved favourites and the rooms listed on
/// the network, with a filter box that also names a room to join or host.
/// </summary>
internal sealed class ChannelBrowserForm : UserControl
{
    /// <summary>
    /// Called with a cancellation token and a progress sink for rooms as they arrive; its returned
    /// list is taken as the complete result.
    /// </summary>
    private readonly Func<CancellationToken, IProgress<WpnChannel>, Task<IReadOnlyList<WpnChannel>>> fetchChannels;
    private readonly ListView rooms = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        AccessibleName = "Channels",
        BackColor = Color.Black,
        ForeColor = Color.Gainsboro,
    };
    private readonly TextBox filter = new() { Width = 260, AccessibleName = "Filter, or room name to join or host", Margin = new Padding(3, 5, 3, 3) };
    private readonly Button join = new() { Text = "Join", AutoSize = true };
    private readonly Button refresh = new() { Text = "Refresh", AutoSize = true, Enabled = false };
    private readonly Button host = new() { Text = "Host room", AutoSize = true, Enabled = false };
    private readonly Button favourite = new() { Text = "Add to favourites", AutoSize = true };
    private readonly Button close = new() { Text = "Close", AutoSize = true };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 25, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ListViewGroup hostedGroup = new("Hosted by you");
    private readonly ListViewGroup favouritesGroup = new("Favourites");
    private readonly ListViewGroup listedGroup = new("WinMX Peer Network");
    private readonly List<WpnChannel> favourites = LoadFavourites();
    private List<WpnChannel> listed = [];
    /// <summary>
    /// The source of the fetch in progress, or null. Comparing it with a fetch's own source tells
    /// whether that fetch is still the current one.
    /// </summary>
    private CancellationTokenSource? fetching;
    /// <summary>
    /// Set by SetHostedListing; when either address is set, Fill shows the hosted room as the first
    /// entry.
    /// </summary>
    private string? hostedShareAddress;
    private string? hostedLocalAddress;
    private bool hostedListed;
    private bool hostedLan;
    private bool connected;
    private bool filterTopics;

    /// <summary>The address of the room to join, or the name typed when no room is selected.</summary>
    public event Action<string>? RoomSelected;
    /// <summary>The room name typed in the filter box, to host.</summary>
    public event Action<string>? HostRequested;
    public event Action? CloseRequested;

    /// <summary>Whether the filter text also matches room topics.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool FilterTopics
    {
        get => filterTopics;
        set { filterTopics = value; Fill(); }
    }

    /// <summary>
    /// Kept in the same folder as the preferences file, portable or per-user.
    /// </summary>
    private static string FavouritesPath => Path.Combine(
        Path.GetDirectoryName(ClientPreferences.Portable ? ClientPreferences.AdjacentPath : ClientPreferences.UserPath)!,
        "favourite-channels.json");

    public ChannelBrowserForm(Func<CancellationToken, IProgress<WpnChannel>, Task<IReadOnlyList<WpnChannel>>> fetchChannels)
    {
        this.fetchChannels = fetchChannels;
        Dock = DockStyle.Fill;
        rooms.Columns.Add("Room", 260);
        rooms.Columns.Add("Users", 70, HorizontalAlignment.Right);
        rooms.Columns.Add("Topic", 480);
        rooms.Groups.AddRange([hostedGroup, favouritesGroup, listedGroup]);
        rooms.DrawColumnHeader += FileListTheme.DrawHeader;
        rooms.DrawSubItem += FileListTheme.DrawCell;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        bar.Controls.AddRange([new Label { Text = "Filter or room name:", AutoSize = true, Margin = new Padding(3, 8, 0, 3) },
            filter, join, refresh, host, favourite, close]);
        Controls.Add(rooms);
        Controls.Add(status);
        Controls.Add(bar);
        filter.TextChanged += (_, _) => Fill();
        filter.KeyDown += (_, args) =>
        {
            if (args.KeyCode != Keys.Enter) return;
            // SuppressKeyPress keeps Enter from reaching the text box once it has been used to
            // join.
            args.SuppressKeyPress = true;
            Join();
        };
        rooms.ItemActivate += (_, _) => Join();
        // The favourite button's caption follows the selection, so the same button both adds and
        // removes.
        rooms.SelectedIndexChanged += (_, _) => favourite.Text = Selected is { } room && IsFavourite(room.Name) ? "Remove favourite" : "Add to favourites";
        join.Click += (_, _) => Join();
        refresh.Click += async (_, _) => await FetchAsync();
        host.Click += (_, _) => HostRequested?.Invoke(filter.Text.Trim());
        favourite.Click += (_, _) =>
        {
            if (Selected is not { } room) return;
            if (IsFavourite(room.Name))
            {
                favourites.RemoveAll(saved => saved.Name.Equals(room.Name, StringComparison.OrdinalIgnoreCase));
                SaveFavourites($"Removed {DisplayName(room.Name)} from favourites.");
            }
            else AddFavourite(room);
        };
        close.Click += (_, _) => CloseRequested?.Invoke();
        // Fills the list once so the favourites loaded above show before any fetch.
        Fill();
    }

    private WpnChannel? Selected => rooms.SelectedItems.Count > 0 ? rooms.SelectedItems[0].Tag as WpnChannel : null;

    public void ShowJoinStatus(string text) => status.Text = text;

    public void SetHostingAvailable(bool available) => host.Enabled = available;

    public void SetConnected(bool connected)
    {
        this.connected = connected;
        // Refresh stays off while a fetch is running, and losing the connection cancels that
        // fetch.
        refresh.Enabled = connected && fetching is null;
        if (!connected) fetching?.Cancel();
    }

    /// <summary>
    /// Shows this client's hosted room: its public address, whether it is listed on the network or
    /// offered on the LAN, and the loopback address this client joins it by. All null: no room.
    /// </summary>
    public void SetHostedListing(string? shareAddress, Func<WpnSession>? listedSession, Func<WpnSession>? lanSession, string? localJoinAddress)
    {
        hostedShareAddress = shareAddress;
        hostedLocalAddress = localJoinAddress;
        hostedListed = listedSession is not null;
        hostedLan = lanSession is not null;
        Fill();
    }

    public void RefreshHostedListing() => Fill();

    /// <summary>
    /// Turns a typed name into an address to join: this client's hosted room by its loopback
    /// address, a room address (also a copied wpn:// one) as Name_XXXXXXXXXXXX, a bare name by the
    /// listed or favourite room of that name; anything else as typed.
    /// </summary>
    public string LocalJoinAddress(string name)
    {
        name = name.Trim();
        // The hosted room's public address or its display name, in any case, maps to the loopback
        // address, so this client joins its own room locally.
        if (hostedLocalAddress is { } local && (name.Equals(hostedShareAddress, StringComparison.OrdinalIgnoreCase)
            || name.Equals(DisplayName(hostedShareAddress ?? local), StringComparison.OrdinalIgnoreCase)))
            return local;
        try
        {
            // Text RoomAddress can parse as an endpoint is rebuilt by RoomAddress.For from its
            // parts. Text it rejects with FormatException is looked up by display name, favourites
            // before listed rooms, and comes back unchanged when no room matches.
            var endpoint = RoomAddress.Endpoint(name);
            return RoomAddress.For(endpoint.DisplayName, endpoint.Address, endpoint.Port);
        }
        catch (FormatException)
        {
            return favourites.Concat(listed)
                .FirstOrDefault(room => DisplayName(room.Name).Equals(name, StringComparison.OrdinalIgnoreCase))?.Name ?? name;
        }
    }

    public void AddFavourite(WpnChannel channel)
    {
        // A room saved again keeps its place with the newer user count and topic.
        var index = favourites.FindIndex(saved => saved.Name.Equals(channel.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) favourites[index] = channel;
        else favourites.Add(channel);
        SaveFavourites($"Added {DisplayName(channel.Name)} to favourites.");
    }

    public void ApplyListColours(ClientPreferences preferences)
    {
        FileListTheme.ApplyControls(this);
        FileListTheme.Apply(rooms, preferences);
    }

    /// <summary>Lists the network's rooms again; rooms show as they arrive.</summary>
    public async Task FetchAsync()
    {
        // Cancelling the previous fetch and taking a new source makes this call the current one;
        // the older call then sees that fetching is not its own stop and leaves the page alone.
        fetching?.Cancel();
        var stop = fetching = new CancellationTokenSource();
        var complete = false;
        listed = [];
        Fill();
        refresh.Enabled = false;
        status.Text = "Listing channels…";
        // A Progress created on the UI thread runs this callback there, so it may add items
        // directly; a room is only shown now if it matches the current filter.
        var progress = new Progress<WpnChannel>(room =>
        {
            // Reports posted after the final list are already in it.
            if (complete || fetching != stop) return;
            listed.Add(room);
            if (Matches(room)) rooms.Items.Add(Item(room, listedGroup));
            status.Text = $"Listing channels… {listed.Count:N0} found.";
        });
        try
        {
            var result = await fetchChannels(stop.Token, progress);
            complete = true;
            if (fetching != stop) return;
            // The final list replaces the rooms gathered from progress and keeps only the first
            // room of each name, ignoring case.
            listed = result.DistinctBy(room => room.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Fill();
            status.Text = listed.Count == 0 ? "No channels are listed." : $"{listed.Count:N0} channels listed.";
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            if (fetching == stop) status.Text = "Channel listing stopped.";
        }
        catch (Exception error) when (error is IOException or SocketException or TimeoutException or WpnException
            or InvalidOperationException or OperationCanceledException)
        {
            if (fetching == stop) status.Text = "Could not list channels: " + error.Message;
        }
        finally
        {
            // complete is set here too, so progress reports left over after a failure or
            // cancellation are ignored.
            complete = true;
            // Only the current fetch clears fetching and re-enables Refresh, and only while
            // connected; a superseded fetch leaves both to the newer one.
            if (fetching == stop)
            {
                fetching = null;
                refresh.Enabled = connected;
            }
        }
    }

    private void Join()
    {
        // A selected room wins over the typed text; with nothing selected and an empty box, no
        // event is raised.
        if (Selected is { } room) RoomSelected?.Invoke(room.Name);
        else if (filter.Text.Trim() is { Length: > 0 } typed) RoomSelected?.Invoke(typed);
    }

    private bool IsFavourite(string name) => favourites.Any(saved => saved.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private bool Matches(WpnChannel room)
    {
        var text = filter.Text.Trim();
        // An empty filter shows every room. Topics are searched only when FilterTopics is on, and
        // both comparisons ignore case and colour codes.
        return text.Length == 0
            || DisplayName(room.Name).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
            || filterTopics && Plain(room.Topic).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void Fill()
    {
        // The selection is remembered by name and restored after the items are rebuilt.
        var selected = Selected?.Name;
        rooms.BeginUpdate();
        rooms.Items.Clear();
        // The hosted entry is named by the loopback address when one is set and otherwise by the
        // public address. It is never filtered, and its topic column says where the room is
        // offered.
        if ((hostedShareAddress ?? hostedLocalAddress) is { } hosted)
        {
            var where = hostedListed ? "Listed on the WinMX Peer Network" : hostedLan ? "Offered on the LAN" : "Not listed";
            rooms.Items.Add(Item(new WpnChannel(hostedLocalAddress ?? hosted, 0, 0, where), hostedGroup));
        }
        foreach (var room in favourites.Where(Matches)) rooms.Items.Add(Item(room, favouritesGroup));
        // The busiest rooms come first.
        foreach (var room in listed.Where(Matches).OrderByDescending(room => room.Users)) rooms.Items.Add(Item(room, listedGroup));
        foreach (ListViewItem item in rooms.Items)
            if (item.Tag is WpnChannel room && room.Name == selected) { item.Selected = true; break; }
        rooms.EndUpdate();
    }

    /// <summary>
    /// The users column is blank for the hosted room, reads users/limit such as 12/50 when a limit
    /// is set, and the plain count otherwise; the tooltip shows the full room address.
    /// </summary>
    private ListViewItem Item(WpnChannel room, ListViewGroup group) =>
        new([DisplayName(room.Name), group == hostedGroup ? "" : room.Limit > 0 ? $"{room.Users:N0}/{room.Limit:N0}" : room.Users.ToString("N0"), Plain(room.Topic)], group)
        { Tag = room, ToolTipText = room.Name };

    /// <summary>
    /// Keeps only the text of the runs ChatColours.Parse finds, dropping the colour codes.
    /// </summary>
    private static string Plain(string text) => string.Concat(ChatColours.Parse(text).Select(run => run.Text));

    /// <summary>The room's name without colour codes and without its "_" address suffix.</summary>
    private static string DisplayName(string address)
    {
        var plain = Plain(address);
        // Only the last underscore counts, and one at position 0 is kept, so Chat_Room_A1 gives
        // Chat_Room and _x stays as it is before LegacyRoomText.Display.
        var separator = plain.LastIndexOf('_');
        return LegacyRoomText.Display(separator > 0 ? plain[..separator] : plain);
    }

    private static List<WpnChannel> LoadFavourites()
    {
        // A missing or unreadable file, bad JSON or a file holding null gives an empty list, so
        // the page still opens.
        try { return JsonSerializer.Deserialize<List<WpnChannel>>(File.ReadAllText(FavouritesPath)) ?? []; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    private void SaveFavourites(string done)
    {
        // The in-memory list keeps the change even when writing fails, and the list is refilled
        // either way.
        try
        {
            ClientPreferences.WriteJson(FavouritesPath, favourites);
            status.Text = done;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            status.Text = "Could not save favourites: " + error.Message;
        }
        Fill();
    }
}
