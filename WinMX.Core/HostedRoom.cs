/*
 * Serves a chat room to connections handed over through Serve. ServeAsync reads a plain hello
 * (magic, one flag byte, client nonce), answers with a random room nonce, starts the cipher on
 * both nonces, requires a Join packet, and admits the guest through Admit; from then on each
 * packet goes to Handle until the connection ends, and Leave removes the guest. Roster, bans,
 * topic, welcome, title, verifier and owner name are shared under one lock, so packets from
 * different guests are processed one at a time. Each Guest queues its own writes in order, and
 * Dispose cancels every session and closes the LAN listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WinMX.Core;

/// <summary>
/// A chat room served by this client: the room side of RoomSession. It takes connections from the
/// Primary's listener (WpnPrimaryConnection.SetHostedRoom), relays chat, actions and
/// typing, keeps the roster with ranks (the owner is Co), topic, welcome message, password, user
/// limit and bans (one line per ban in the ban file: address, tab, name), and runs the room commands.
/// </summary>
public sealed class HostedRoom : IDisposable
{
    /// <summary>
    /// Prefixed to clientVersion in the 39173 message every admitted guest receives.
    /// </summary>
    private const string ServerName = "ElleTix Chat Server - ";
    /// <summary>
    /// Admit, Leave, Handle and the profile, listing and owner methods all run under this lock, so
    /// broadcasts see a consistent roster.
    /// </summary>
    private readonly object gate = new();
    private readonly List<Guest> guests = [];
    private readonly List<(string Address, string Name)> bans = [];
    private readonly string banListPath;
    private readonly Action<string> log;
    private readonly string clientVersion;
    private readonly bool allowRemote;
    /// <summary>
    /// Captured on the constructing thread; Changed posts ProfileChanged here, or calls it directly
    /// when there was no context.
    /// </summary>
    private readonly SynchronizationContext? owner = SynchronizationContext.Current;
    /// <summary>
    /// Cancelled only by Dispose; every session's linked token and the LAN loop end through it.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    private string ownerName;
    private string topic = "", welcome = "", title;
    /// <summary>
    /// SHA-256 of the UTF-8 password; null means no password is set, so /login and join passwords
    /// always fail.
    /// </summary>
    private byte[]? verifier;
    private ushort participantLimit;
    private UdpClient? lan;

    public HostedRoom(string roomName, string ownerName, IPAddress bindAddress, int port, bool allowRemote,
        string banListPath, Action<string> log, int participantLimit, string clientVersion)
    {
        RoomName = title = roomName;
        this.ownerName = ownerName;
        BindAddress = bindAddress;
        Port = port;
        this.allowRemote = allowRemote;
        this.banListPath = banListPath;
        this.log = log;
        this.clientVersion = clientVersion;
        // Clamped to 1..600 through the setter: 0 becomes 1 and 1000 becomes 600.
        ParticipantLimit = (ushort)Math.Max(1, Math.Min(600, participantLimit));
        try
        {
            if (File.Exists(banListPath))
                foreach (var line in File.ReadAllLines(banListPath))
                    if (line.Split('\t') is [var address, var name]) bans.Add((address, name));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log("Could not read the room's ban list: " + e.Message); }
    }

    public string RoomName { get; }
    public IPAddress BindAddress { get; }
    public int Port { get; }
    /// <summary>A certificate for a secure share address; this room serves plain connections only.</summary>
    public X509Certificate2? Certificate => null;
    /// <summary>
    /// Every set raises ListingChanged, even when the value is unchanged.
    /// </summary>
    public ushort ParticipantLimit { get => participantLimit; set { participantLimit = value; ListingChanged?.Invoke(); } }
    /// <summary>The room's address on this computer.</summary>
    public string LocalJoinAddress => AddressFor(IPAddress.Loopback);
    /// <summary>Topic, welcome message or password changed; raised on the creator's synchronisation context.</summary>
    public event Action? ProfileChanged;
    /// <summary>Users, limit or topic changed, so a directory listing of the room is out of date.</summary>
    internal event Action? ListingChanged;

    /// <summary>The room's directory listing at this address.</summary>
    public WpnChannel Listing(IPAddress address)
    {
        // The count and topic are read under the lock, so the listing matches one moment of the
        // roster.
        lock (gate) return new(AddressFor(address), (uint)guests.Count, participantLimit, topic);
    }

    /// <summary>The room address "Name_XXXXXXXXXXXX" at this IPv4 address and the room's port.</summary>
    public string AddressFor(IPAddress address) => RoomAddress.For(RoomName, address, Port);

    /// <summary>
    /// The verifier is copied, so the caller may wipe its array; ProfileChanged is not raised here.
    /// </summary>
    public void RestoreProfile(string topic, string welcome, byte[]? passwordVerifier)
    {
        lock (gate) { this.topic = topic; this.welcome = welcome; verifier = passwordVerifier?.ToArray(); ListingChanged?.Invoke(); }
    }

    /// <summary>The saved parts of the room; the verifier is a copy the caller may wipe.</summary>
    public (string Topic, string Welcome, byte[]? Verifier) ReadProfile()
    {
        lock (gate) return (topic, welcome, verifier?.ToArray());
    }

    /// <summary>Follows a change of the owner's login: the new name gets the owner's rank.</summary>
    public void UpdateOwnerName(string name)
    {
        lock (gate)
        {
            ownerName = name;
            // Only loopback guests whose name matches the new owner name are promoted; a guest
            // already at Co under the old name keeps that rank.
            foreach (var guest in guests.Where(guest => IsOwner(guest.User.Name, guest.Address) && guest.User.Rank != RoomRank.Co).ToArray())
                SetRank(guest, RoomRank.Co);
        }
    }

    /// <summary>
    /// Answers LAN discovery (LanRooms.DiscoverAsync) while advertise() holds; both delegates are read
    /// again for every answer.
    /// </summary>
    public void ListOnLan(Func<IPAddress?> observedAddress, Func<bool> advertise)
    {
        // ReuseAddress lets more than one socket bind the shared discovery port.
        var socket = new UdpClient();
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        try { socket.Client.Bind(new IPEndPoint(IPAddress.Any, LanRooms.DiscoveryEndpoint.Port)); }
        catch (SocketException e) { log("LAN room listing unavailable: " + e.Message); socket.Close(); return; }
        // A second call replaces the listener; closing the old socket makes its pending receive
        // throw, which ends the old loop.
        lock (gate) { lan?.Close(); lan = socket; }
        _ = Task.Run(async () =>
        {
            try
            {
                // The stop token is checked only between datagrams; Dispose also closes the socket
                // to end a receive that is waiting.
                while (!stop.IsCancellationRequested)
                {
                    var query = await socket.ReceiveAsync();
                    // Ignores anything that is not a query, stays silent while advertise() is
                    // false, and without allowRemote answers loopback senders only.
                    if (!LanRooms.IsQuery(query.Buffer) || !advertise()
                        || !allowRemote && !IPAddress.IsLoopback(query.RemoteEndPoint.Address)) continue;
                    var observed = observedAddress();
                    byte[] answer;
                    lock (gate)
                        answer = LanRooms.Answer(RoomName, Port, (uint)guests.Count, participantLimit, topic,
                            observed is not null && LanRooms.IsPublicAddress(observed) ? AddressFor(observed) : null);
                    await socket.SendAsync(answer, answer.Length, query.RemoteEndPoint);
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        });
    }

    /// <summary>Whether these first bytes of a connection open a chat-room session.</summary>
    internal static bool IsRoomConnection(byte[] first, int count) =>
        count >= WinMxChatCipher.Magic.Length && first.Take(WinMxChatCipher.Magic.Length).SequenceEqual(WinMxChatCipher.Magic);

    /// <summary>Takes over an accepted connection whose first bytes are still unread.</summary>
    internal void Serve(Socket socket) => _ = ServeAsync(socket);

    /// <summary>
    /// Runs one connection from handshake to departure; every expected failure ends quietly and the
    /// finally block removes an admitted guest.
    /// </summary>
    private async Task ServeAsync(Socket socket)
    {
        var remote = ((IPEndPoint)socket.RemoteEndPoint).Address;
        Guest? guest = null;
        using var stream = new NetworkStream(socket, ownsSocket: true);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        // When the handshake times out or the room stops, the socket is closed so a pending read
        // returns at once.
        using var closeOnStop = timeout.Token.Register(() => RoomWire.Close(socket));
        try
        {
            // Without allowRemote a non-loopback connection is dropped silently; disposing the
            // stream closes the socket.
            if (!allowRemote && !IPAddress.IsLoopback(remote)) return;
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // The hello is the magic, one flag byte passed to the cipher, then the client nonce.
            var hello = await RoomWire.ReadPlainAsync(stream, WinMxChatCipher.Magic.Length + 1 + WinMxChatCipher.NonceLength, timeout.Token);
            if (hello is null || !IsRoomConnection(hello, hello.Length)) return;
            var cipher = new WinMxChatCipher(hello[WinMxChatCipher.Magic.Length] == 1);
            var roomNonce = new byte[WinMxChatCipher.NonceLength];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(roomNonce);
            // The room nonce goes out in plain before the cipher starts, since both sides need
            // both nonces to start it.
            await stream.WriteAsync(roomNonce, 0, roomNonce.Length, timeout.Token);
            cipher.Start(hello.Skip(WinMxChatCipher.Magic.Length + 1).ToArray(), roomNonce, room: true);
            var wire = new RoomWire(stream, cipher);
            // A first packet of any other type ends the connection without a reply.
            if (await wire.ReadAsync(timeout.Token) is not { Type: RoomWire.Join } join) return;
            var admitted = Admit(wire, remote, new PacketReader(join.Payload));
            // A refused guest already has its reason and the stream disposal queued; awaiting
            // Flushed lets them be written before returning.
            if (admitted.Closed) { await admitted.Flushed; return; }
            guest = admitted;
            // The 15-second limit applies only to the handshake and join; the token stays linked
            // to stop.
            timeout.CancelAfter(Timeout.Infinite);
            // The loop ends when the stream ends or the guest has been closed, for instance by
            // /kick or a redirect.
            while (await wire.ReadAsync(stop.Token) is { } packet && !guest.Closed)
                Handle(guest, packet.Type, new PacketReader(packet.Payload));
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException or InvalidDataException or ArgumentException) { }
        finally
        {
            // Only admitted guests are removed and announced.
            if (guest is not null) Leave(guest);
        }
    }

    /// <summary>Joins the guest to the room, or answers with the reason and closes (Closed is then set).</summary>
    private Guest Admit(RoomWire wire, IPAddress remote, PacketReader join)
    {
        // An optional prefix: a 0xff byte followed by a 16-bit value that is skipped.
        if (join.Byte() == 0xff) join.UInt16();
        var login = join.Text();
        join.OptionalText();
        var speed = (ConnectionType)join.Byte();
        var files = join.UInt32();
        // With a non-zero flag the name comes from a second text field and an address and port
        // follow; the first login is then unused.
        var user = join.Byte() == 0 ? new Participant(login, speed, files)
            : new Participant(join.Text(), speed, files, join.UInt32(), (ushort)join.UInt16());
        var password = join.OptionalText();
        var guest = new Guest(wire, user, remote);
        lock (gate)
        {
            var owner = IsOwner(user.Name, remote);
            // Checks run in order: ban (owner exempt), duplicate name ignoring colour codes and
            // case (owner not exempt), full room (owner exempt). "Bob_12345678" is refused when
            // "#c3#bob_12345678" is present.
            string? reason =
                !owner && bans.Any(ban => Matches(ban, user.Name, remote)) ? "You are banned from this room."
                : guests.Any(other => Plain(other.User.Name).Equals(Plain(user.Name), StringComparison.OrdinalIgnoreCase)) ? $"{Plain(user.Name)} has already entered this room."
                : !owner && guests.Count >= participantLimit ? "This room is full."
                : null;
            if (reason is not null)
            {
                // Close is queued after the 211 reason, so the guest receives the reason before
                // the stream is disposed.
                guest.Send(new(211, reason));
                guest.Close();
                log($"Hosted room refused a join: {reason}");
                return guest;
            }
            // A password given with the join signs the guest in, as /login does.
            var signedIn = !owner && password is not null && verifier is not null && Verifies(password);
            // Any rank sent in the join is replaced: Co for the owner, Operator for a correct
            // password, else None.
            guest.User = user with { Rank = owner ? RoomRank.Co : signedIn ? RoomRank.Operator : RoomRank.None };
            guest.Send(new(102));
            // The roster is sent before the guest is added, so the new guest learns of itself
            // through the 118 broadcast like everyone else.
            foreach (var other in guests) guest.Send(new(111, User: other.User));
            guests.Add(guest);
            ListingChanged?.Invoke();
            Broadcast(new(118, User: guest.User));
            guest.Send(new(39173, ServerName + clientVersion));
            // The title differs from RoomName only after /setchannelname.
            if (title != RoomName) guest.Send(new(301, title));
            if (topic.Length > 0) guest.Send(new(300, topic));
            if (welcome.Length > 0) guest.Send(new(211, welcome));
            if (!owner && password is not null) guest.Send(new(211, signedIn ? "You are signed in as a room operator." : "Wrong room password."));
            Broadcast(new(210, $"{Plain(guest.User.Name)} ({ConnectionTypes.DisplayName(speed)} {files} files) has entered"));
            return guest;
        }
    }

    /// <summary>
    /// Close comes first so a guest that is also being kicked stops reading; a second call finds it
    /// gone and announces nothing.
    /// </summary>
    private void Leave(Guest guest)
    {
        lock (gate)
        {
            guest.Close();
            if (!guests.Remove(guest)) return;
            ListingChanged?.Invoke();
            Broadcast(new(115, User: guest.User));
            Broadcast(new(210, $"{Plain(guest.User.Name)} has left the room."));
        }
    }

    /// <summary>
    /// Unknown packet types are ignored; all handling runs under the lock.
    /// </summary>
    private void Handle(Guest guest, int type, PacketReader packet)
    {
        lock (gate)
        {
            switch (type)
            {
                case RoomWire.Typing:
                    // Typing state goes to everyone except the typist.
                    var typing = new RoomMessage(32320, Speaker: guest.User.Name, Typing: packet.Byte() != 0);
                    foreach (var other in guests.Where(other => other != guest)) other.Send(typing);
                    break;
                case RoomWire.Rename:
                    Rename(guest, packet.Text(), (ConnectionType)packet.Byte(), packet.UInt32(), packet.UInt32(), (ushort)packet.UInt16());
                    break;
                case RoomWire.Chat:
                    var text = Text(packet);
                    if (text.Length == 0) break;
                    // Any text starting with "/" is a command and is never broadcast as chat, even
                    // an unknown one.
                    if (text.StartsWith("/", StringComparison.Ordinal)) Command(guest, text);
                    else Broadcast(new(201, guest.User.Name + ": " + text, Speaker: guest.User.Name));
                    break;
            }
        }
    }

    /// <summary>
    /// Takes the rest of the packet as text, trimmed and cut to 400 characters.
    /// </summary>
    private static string Text(PacketReader packet)
    {
        var bytes = packet.Rest();
        var text = RoomWire.Text(bytes, 0, bytes.Length).Trim();
        return text.Length > 400 ? text[..400] : text;
    }

    /// <summary>
    /// A rename keeps the guest's rank unless the new name is the owner's; a duplicate is only
    /// checked when the name actually changes.
    /// </summary>
    private void Rename(Guest guest, string name, ConnectionType speed, uint files, uint address, ushort port)
    {
        var previous = guest.User;
        if (name != previous.Name && guests.Any(other => other != guest && Plain(other.User.Name).Equals(Plain(name), StringComparison.OrdinalIgnoreCase)))
        {
            guest.Send(new(211, $"{Plain(name)} has already entered this room."));
            return;
        }
        // When the Co renames, the owner name follows, so IsOwner keeps recognising them by the
        // new login.
        if (previous.Rank == RoomRank.Co) ownerName = name;
        var rank = IsOwner(name, guest.Address) ? RoomRank.Co : previous.Rank;
        guest.User = new Participant(name, speed, files, address, port, rank);
        Broadcast(new(114, User: guest.User, PreviousUser: previous));
        if (name != previous.Name)
            Broadcast(new(210, $"{Plain(previous.Name)} has changed their username to {Plain(name)}."));
    }

    /// <summary>
    /// "/Kick  Bob" gives command "/kick" and argument "Bob". The first switch holds commands open
    /// to every guest; the rest need admin rank.
    /// </summary>
    private void Command(Guest guest, string text)
    {
        var space = text.IndexOf(' ');
        var command = (space < 0 ? text : text[..space]).ToLowerInvariant();
        var argument = space < 0 ? "" : text[(space + 1)..].Trim();
        var admin = guest.User.IsAdmin;
        var co = guest.User.Rank == RoomRank.Co;
        void Reply(string line) => guest.Send(new(211, line));
        switch (command)
        {
            case "/me" when argument.Length > 0:
                Broadcast(new(203, $"{ChatUsername.ScreenName(Plain(guest.User.Name))} {argument}"));
                return;
            case "/help":
                Reply("Commands: /me <action>" + (admin ? ", /topic <text>, /motd <text>, /opmsg <text>, /kick <name>, /ban <name>, /unban <name>, /listbans, /redirect <room>, /redirectuser \"<name>\" <room>, /setchannelname <name>, /logout" : ", /login <password>")
                    + (co ? ", /setpassword <password>, /rempassword, /op <name>, /deop <name>" : "") + ".");
                return;
            case "/login":
                if (verifier is null || !Verifies(argument)) { Reply("Wrong room password."); return; }
                // An admin signing in keeps the higher rank.
                if (!admin) SetRank(guest, RoomRank.Operator);
                Reply("You are signed in as a room operator.");
                return;
            // Other ranks fall through, so for an admin /logout ends at the default reply.
            case "/logout" when guest.User.Rank == RoomRank.Operator:
                SetRank(guest, RoomRank.None);
                Reply("You are signed out of your room role.");
                return;
        }
        // Non-admins are refused every remaining command; admins below Co are refused the password
        // and operator commands.
        if (!admin || !co && command is "/setpassword" or "/rempassword" or "/op" or "/deop")
        {
            Reply($"{command} is not available to you in this room.");
            return;
        }
        Guest? target = null;
        // Targets are resolved by login or unique screen name; admins cannot be targeted, and
        // /deop only targets operators.
        if (command is "/op" or "/deop" or "/kick" or "/ban")
        {
            target = Find(argument);
            if (target is null) { Reply($"No one called {argument} is in this room."); return; }
            if (command is "/deop" ? target.User.Rank != RoomRank.Operator : target.User.IsAdmin)
            {
                Reply(command is "/deop" ? $"{Plain(target.User.Name)} is not a room operator." : $"{Plain(target.User.Name)} is a room admin.");
                return;
            }
        }
        switch (command)
        {
            case "/topic":
                topic = argument;
                ListingChanged?.Invoke();
                Broadcast(new(300, topic));
                Changed();
                return;
            case "/motd":
                welcome = argument;
                Reply("Welcome message set.");
                Changed();
                return;
            case "/setpassword" when argument.Length > 0:
                verifier = Verifier(argument);
                Reply("Room password set.");
                Changed();
                return;
            case "/rempassword":
                verifier = null;
                Reply("Room password removed.");
                Changed();
                return;
            case "/op":
                SetRank(target!, RoomRank.Operator);
                return;
            case "/deop":
                SetRank(target!, RoomRank.None);
                return;
            case "/opmsg" when argument.Length > 0:
                foreach (var other in guests.Where(other => other.User.IsAdmin))
                    other.Send(new(211, $"[admins] {Plain(guest.User.Name)}: {argument}"));
                return;
            case "/ban":
                bans.Add((target!.Address.ToString(), Plain(target.User.Name)));
                SaveBans();
                // Falls into /kick, whose message then reads "banned" because command is still
                // "/ban".
                goto case "/kick";
            case "/kick":
                Broadcast(new(210, $"{Plain(target!.User.Name)} was {(command == "/ban" ? "banned" : "kicked")} by {Plain(guest.User.Name)}."));
                target.Close();
                return;
            case "/unban" when argument.Length > 0:
                // As Find: the login itself, else the one banned login with this screen name.
                var login = Login(bans.Select(ban => ban.Name), argument) ?? argument;
                // Removes entries matching the resolved login or exactly matching the argument as
                // an address.
                var removed = bans.RemoveAll(ban => ban.Name.Equals(login, StringComparison.OrdinalIgnoreCase) || ban.Address == argument);
                if (removed > 0) SaveBans();
                Reply(removed > 0 ? $"{argument} is no longer banned." : $"{argument} is not banned.");
                return;
            case "/listbans":
                Reply(bans.Count == 0 ? "No one is banned." : "Banned: " + string.Join(", ", bans.Select(ban => $"{ban.Name} ({ban.Address})")));
                return;
            // A non-public room argument falls through to the default reply.
            case "/redirect" when RoomAddress.IsPublicRoom(argument):
                foreach (var other in guests.Where(other => !other.User.IsAdmin).ToArray()) Redirect(other, argument);
                return;
            case "/redirectuser":
                // For /redirectuser "Bob Smith" Room_X the quoted part names the guest and the
                // rest, trimmed, is the room.
                var quoted = argument.StartsWith("\"", StringComparison.Ordinal) ? argument.IndexOf('"', 1) : -1;
                var redirected = quoted > 0 ? Find(argument[1..quoted]) : null;
                var room = quoted > 0 ? argument[(quoted + 1)..].Trim() : "";
                if (redirected is null || redirected.User.IsAdmin || !RoomAddress.IsPublicRoom(room)) Reply("Use /redirectuser \"<name>\" <room address>.");
                else Redirect(redirected, room);
                return;
            case "/setchannelname" when argument.Length > 0:
                // The title is broadcast but not kept in the profile, and ProfileChanged is not
                // raised.
                title = argument;
                Broadcast(new(301, title));
                return;
            default:
                Reply($"Unknown or incomplete command: {text}");
                return;
        }
    }

    /// <summary>
    /// The 400 message carries the target room; the stream is disposed after it is written.
    /// </summary>
    private void Redirect(Guest guest, string room)
    {
        guest.Send(new(400, room));
        guest.Close();
    }

    private void SetRank(Guest guest, RoomRank rank)
    {
        var previous = guest.User;
        guest.User = previous with { Rank = rank };
        Broadcast(new(114, User: guest.User, PreviousUser: previous));
    }

    /// <summary>
    /// Matches against names without colour codes; the first guest with the resolved login is
    /// returned.
    /// </summary>
    private Guest? Find(string name) => Login(guests.Select(guest => Plain(guest.User.Name)), name) is { } login
        ? guests.First(guest => Plain(guest.User.Name).Equals(login, StringComparison.OrdinalIgnoreCase)) : null;

    /// <summary>The login itself, else the one login of these with this screen name.</summary>
    private static string? Login(IEnumerable<string> logins, string name)
    {
        // With "ann_11111111" and "ann_22222222", "ann" matches two screen names and gives null,
        // while "ann_22222222" matches exactly.
        var distinct = logins.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (distinct.FirstOrDefault(login => login.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } exact) return exact;
        var screen = distinct.Where(login => ChatUsername.ScreenName(login).Equals(name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        return screen.Length == 1 ? screen[0] : null;
    }

    /// <summary>The owner joins from this machine, under its login or a login made from it.</summary>
    private bool IsOwner(string name, IPAddress remote) => IPAddress.IsLoopback(remote)
        && (name.Equals(ownerName, StringComparison.OrdinalIgnoreCase) || ChatUsername.ScreenName(name).Equals(ownerName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A name match bans from anywhere; an address match counts only for non-loopback connections,
    /// so a loopback address never bans a local user.
    /// </summary>
    private static bool Matches((string Address, string Name) ban, string name, IPAddress remote) =>
        ban.Name.Equals(Plain(name), StringComparison.OrdinalIgnoreCase)
        || !IPAddress.IsLoopback(remote) && ban.Address == remote.ToString();

    /// <summary>
    /// Hashes with SHA-256 over UTF-8; the hash is stored and passwords are compared only through
    /// it.
    /// </summary>
    private static byte[] Verifier(string password)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(password));
    }

    /// <summary>
    /// XOR of every byte pair is OR-ed together, so all bytes are examined and any difference gives
    /// a non-zero result.
    /// </summary>
    private bool Verifies(string password)
    {
        var candidate = Verifier(password);
        return verifier is not null && candidate.Length == verifier.Length
            && candidate.Zip(verifier, (a, b) => a ^ b).Aggregate(0, (all, x) => all | x) == 0;
    }

    /// <summary>
    /// Rewrites the whole file in the constructor's "address, tab, name" form; failures are logged
    /// and the in-memory list stays.
    /// </summary>
    private void SaveBans()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(banListPath)!);
            File.WriteAllLines(banListPath, bans.Select(ban => ban.Address + "\t" + ban.Name));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log("Could not save the room's ban list: " + e.Message); }
    }

    /// <summary>
    /// Called under the lock; posting to the owner context keeps handlers off the network thread
    /// when a context exists.
    /// </summary>
    private void Changed()
    {
        if (ProfileChanged is not { } changed) return;
        if (owner is null) changed(); else owner.Post(_ => changed(), null);
    }

    private void Broadcast(RoomMessage message)
    {
        foreach (var guest in guests) guest.Send(message);
    }

    /// <summary>
    /// Concatenates the parsed runs' texts, which drops known colour codes and keeps unknown ones
    /// as text.
    /// </summary>
    private static string Plain(string text) => string.Concat(ChatColours.Parse(text).Select(run => run.Text));

    /// <summary>
    /// Cancelling stop first closes every session socket through its registration; guests still get
    /// their queued writes before their streams are disposed.
    /// </summary>
    public void Dispose()
    {
        stop.Cancel();
        lock (gate)
        {
            lan?.Close();
            foreach (var guest in guests) guest.Close();
        }
    }

    /// <summary>One joined connection; its packets go out in order through one chain of writes.</summary>
    private sealed class Guest(RoomWire wire, Participant user, IPAddress address)
    {
        /// <summary>
        /// Each write and the final disposal chain onto this task, so they run in call order.
        /// </summary>
        private Task sending = Task.CompletedTask;
        public Participant User { get; set; } = user;
        public IPAddress Address { get; } = address;
        public bool Closed { get; private set; }
        /// <summary>
        /// Read under the same lock as the chain, giving the latest queued task.
        /// </summary>
        public Task Flushed { get { lock (this) return sending; } }

        /// <summary>
        /// The payload is built at call time, so later changes to the room do not alter a queued
        /// message; a failed write closes the guest.
        /// </summary>
        public void Send(RoomMessage message)
        {
            var payload = message.ToPayload();
            lock (this)
                sending = sending.ContinueWith(async _ =>
                {
                    try { await wire.WriteAsync(message.Type, payload, CancellationToken.None); }
                    catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { Close(); }
                }, TaskScheduler.Default).Unwrap();
        }

        /// <summary>Closes the connection once what is queued has been written.</summary>
        public void Close()
        {
            Closed = true;
            // Closed is set at once so the read loop stops, while disposal waits for earlier
            // writes.
            lock (this) sending = sending.ContinueWith(_ => wire.Stream.Dispose(), TaskScheduler.Default);
        }
    }
}
