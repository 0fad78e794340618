/*
 * Unit tests for the chat and download model: colour codes and Latin-1 wire text, nine-character
 * name suffixes, room addresses, ignore-list and hotlist normalisation, library scans, and the
 * download history and queue. Tests that touch the disk work in a temp folder with a GUID in its
 * name and delete it in a finally block. The preferences test writes the real preferences file
 * beside the program, so it sits in a collection with parallel runs turned off.
 */
using System.Net;
using System.Text;
using ElleTix.MediaDetails;
using WinMX.Core;
using WinMX.Desktop;

namespace WinMX.Tests;

public class CoreModelTests
{
    [Fact]
    public void ColourCodesSplitTextAndSurviveTheWire()
    {
        // With the default 0xFFFF00 this gives three runs: "Hi " in yellow, "green" in 0x00FF00
        // (code 3), then "#c0#" returns to yellow. "#c99#" is not a palette code and the last
        // "#c3" has no closing '#', so both stay in the text.
        var runs = ChatColours.Parse("Hi #c3#green#c0# plain #c99#x#c3", 0xFFFF00).ToArray();
        Assert.Equal("Hi green plain #c99#x#c3", string.Concat(runs.Select(run => run.Text)));
        Assert.Equal(new uint?[] { 0xFFFF00, 0x00FF00, 0xFFFF00 }, runs.Select(run => run.Rgb));
        Assert.All(ChatColours.PaletteCodes, code => Assert.NotNull(ChatColours.RgbForCode(code)));
        Assert.Null(ChatColours.RgbForCode(0));
        string text = "#c4#Zoë ☺ hi";
        // Decoding the wire bytes as ISO-8859-1 maps each byte to one char, so Display must
        // rebuild "ë" and "☺" from their byte sequences.
        Assert.Equal(text, LegacyRoomText.Display(Encoding.GetEncoding("ISO-8859-1").GetString(ChatColours.ToWire(text))));
        // A marked timestamp prefix takes the colour of the run after it.
        var prefix = ChatTimestamps.MarkPrefix(new ChatColourRun("[12:00] ", 0xC0C0C0));
        // The grey 0xC0C0C0 prefix is recoloured to 0x00FF00, the colour of the "#c3#hi" run that
        // follows it.
        Assert.Equal(0x00FF00u, ChatTimestamps.ColourPrefix([prefix, .. ChatColours.Parse("#c3#hi")]).First().Rgb);
    }

    [Fact]
    public void LegacyTextEncodesToBytesAndDisplaysBack()
    {
        string wire = LegacyRoomText.Encode("Zoë ☺");
        // Every char stays at or below 0xFF, so each one fits in a single wire byte.
        Assert.All(wire, c => Assert.True(c <= 0xFF));
        Assert.Equal("Zoë ☺", LegacyRoomText.Display(wire));
        Assert.Equal("caf\u00e9", LegacyRoomText.Display("caf\u00e9"));  // a Latin-1 byte that is not UTF-8
        // Screen names must fit 80 bytes on the wire.
        Assert.True(ScreenNameSettings.IsValid(new string('é', 40)));
        // Each 'é' takes two bytes, so 40 of them come to exactly 80 bytes and 41 need 82.
        Assert.False(ScreenNameSettings.IsValid(new string('é', 41)));
        Assert.False(ScreenNameSettings.IsValid(""));
        Assert.False(ScreenNameSettings.IsValid("a\tb"));
    }

    [Fact]
    public void UserNamesCarryAStableNineCharacterSuffix()
    {
        string login = ChatUsername.ForLogin("Bob");
        // Passing null as the previous login gives the same name as the one-argument call.
        Assert.Equal(login, ChatUsername.ForLogin("Bob", null));
        Assert.Equal("Bob".Length + 9, login.Length);
        Assert.Equal("Bob", ChatUsername.ScreenName(login));
        // A rename keeps the last nine characters of the earlier login and only swaps the screen
        // name in front of them.
        Assert.Equal("Alice" + login.Substring(login.Length - 9), ChatUsername.ForLogin("Alice", login));
        Assert.Equal("no suffix", ChatUsername.ScreenName("no suffix"));
        // Surrounding spaces, the colour code and the suffix are all stripped.
        Assert.Equal("Bob", ChatUsername.EnteredScreenName(" #c3#" + login + " "));
        Assert.True(ChatUsername.IsWireName(LegacyRoomText.Encode("Zoë")));
        Assert.False(ChatUsername.IsWireName("two words"));
        Assert.False(ChatUsername.IsWireName("☺"));
    }

    [Fact]
    public void RoomAddressSuffixIsIPv4AddressAndPort()
    {
        RoomEndpoint endpoint = RoomAddress.Endpoint("My_Room_7F0000011A2B");
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 0x1A2B), endpoint);
        Assert.Equal("My_Room", endpoint.DisplayName);
        Assert.Equal("Lobby_7F0000011A2B", RoomAddress.For("Lobby", IPAddress.Loopback, 0x1A2B));
        // The only alternate reads the same four address bytes in reverse order, giving 1.0.0.127.
        Assert.Equal(IPAddress.Parse("1.0.0.127"), Assert.Single(RoomAddress.AlternateEndpoints("Lobby_7F0000011A2B")).Address);
        // Too few hex digits after the underscore, or a space instead of the underscore, gives
        // FormatException.
        Assert.Throws<FormatException>(() => RoomAddress.Endpoint("Lobby_7F00000"));
        Assert.Throws<FormatException>(() => RoomAddress.Endpoint("Lobby 7F0000011A2B"));
        Assert.True(RoomAddress.IsPublicRoom("Lobby_7F0000011A2B"));
        Assert.False(RoomAddress.IsPublicRoom("Lobby_000000000000"));
        // "name@address:port" gives a complete recipient whose Handle is "address:port". A bare
        // name is parsed but is not complete.
        Assert.Equal("127.0.0.1:6699", WpnRecipient.Parse("Bob_12345678@127.0.0.1:6699") is { IsComplete: true } peer ? peer.Handle : null);
        Assert.False(WpnRecipient.Parse("Bob_12345678")!.IsComplete);
    }

    [Fact]
    public void IgnoredAndHotlistNamesAreNormalised()
    {
        var ignored = new WpnIgnoredUsers();
        ignored.Set(["  #c4#Spammer_00000001 ", ""]);
        // Lookups ignore case, and the screen name without its suffix does not match.
        Assert.True(ignored.Contains("spammer_00000001"));
        Assert.False(ignored.Contains("Spammer"));
        Assert.Equal("Bob_1", WpnIgnoredUsers.Normalize("#c3# Bob_1\t"));
        // Entries are trimmed, and case-insensitive duplicates, empty names and an 81-character
        // name are dropped. The first spelling is kept, in input order.
        Assert.Equal(["Bob", "al"], HotlistContacts.Normalize([" Bob ", "bob", "", "al", new string('x', 81)]));
        // The list is capped at 100 names.
        Assert.Equal(100, HotlistContacts.Normalize(Enumerable.Range(0, 150).Select(i => "n" + i)).Length);
        WpnRecipient first = new("Bob_00000001", 0x7F000001, 6699), second = first with { PrimaryPort = 6700 };
        // Only the route with an address for a hotlisted name survives. The address-less Bob, the
        // second Bob route and Eve (not on the hotlist) are all dropped.
        Assert.Equal([first], HotlistContacts.NormalizeRoutes(["Bob"], [new("Bob_00000001"), first, second, new("Eve_00000002", 1, 1)]));
    }

    [Fact]
    public void LibraryScanFollowsRootsAndCountsWhatItCannotRead()
    {
        string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "model-scan-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(root, "a.mp3"), new byte[3]);
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllBytes(Path.Combine(root, "sub", "b.txt"), new byte[5]);
            // Without the flag, only a.mp3 is listed, with its 3-byte size.
            Assert.Equal([("a.mp3", 3L)], SharedLibrary.Scan([root], false).Files.Select(file => (Path.GetFileName(file.Path), file.Size)));
            var deep = SharedLibrary.Scan([root, Path.Combine(root, "sub", "b.txt"), Path.Combine(root, "missing")], true);
            Assert.Equal(["a.mp3", "b.txt"], deep.Files.Select(file => Path.GetFileName(file.Path)).OrderBy(name => name));
            // a.mp3 and b.txt are each listed once, and only the missing path counts as
            // unavailable.
            Assert.Equal(1, deep.UnavailableEntries);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void DownloadHistoryKeepsOnlyUsableEntries()
    {
        string folder = Path.Combine(Path.GetTempPath(), "model-history-" + Guid.NewGuid().ToString("N"));
        var history = new DownloadHistory(folder);
        WpnLookup source = new(new WpnRecipient("Bob_00000001", 0x7F000001, 6699), 7100, @"Music\a.mp3", 3, "900150983cd24fb0d6963f7d28e17f72");
        var kept = new IncompleteDownload(Guid.NewGuid(), Path.Combine(folder, "a.mp3"), [source]) { UnansweredAttempts = 2 };
        try
        {
            history.Save(kept);
            // These two entries must be dropped on load: one has its only source without an
            // address, the other a relative destination.
            history.Save(kept with { Id = Guid.NewGuid(), Sources = [source with { Recipient = new("Eve_00000002") }] });
            history.Save(kept with { Id = Guid.NewGuid(), Destination = "a.mp3" });
            var loaded = Assert.Single(history.Load());
            Assert.Equal(kept.Id, loaded.Id);
            Assert.Equal(source, Assert.Single(loaded.Sources));
            Assert.Equal(2, loaded.UnansweredAttempts);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void DownloadQueueRefusesDuplicatesAndTakesInOrder()
    {
        var queue = new DownloadQueue();
        QueuedDownload Item(string destination) => new(Guid.NewGuid(), destination, [], DateTimeOffset.UtcNow);
        var a = Item("/tmp/a");
        Assert.True(queue.Add(a));
        // A destination that differs only in case counts as a duplicate.
        Assert.False(queue.Add(Item("/TMP/A")));
        // With first: true the item goes ahead of a, so it is taken first.
        Assert.True(queue.Add(Item("/tmp/b"), first: true));
        Assert.Equal("/tmp/b", queue.Take()!.Destination);
        // A predicate that matches nothing gives null and leaves a queued.
        Assert.Null(queue.Take(item => item.Destination == "/tmp/c"));
        // Take hands back the instance that was added.
        Assert.Same(a, queue.Take());
    }
}

/// <summary>
/// Groups the tests that write ClientPreferences.AdjacentPath so none of them run at the same time.
/// </summary>
[CollectionDefinition("Preferences file", DisableParallelization = true)]
public class PreferencesFileCollection;

[Collection("Preferences file")]
public class PreferencesTests
{
    [Fact]
    public void PreferencesRoundTripBesideTheProgramAndFeedTheirReaders()
    {
        // An empty object beside the program is enough to make the preferences portable.
        File.WriteAllText(ClientPreferences.AdjacentPath, "{}");
        try
        {
            Assert.True(ClientPreferences.Portable);
            WpnRecipient route = new("Bob_00000001", 0x7F000001, 6699);
            var saved = StartupRoomLogin.AddRoom(new ClientPreferences { IncomingTcpPort = 7000, DownloadByteLimit = 5 * 1024, PeerCacheHost = "localhost" }, "Lobby_7F0000011A2B");
            // Adding an address already present, in any letter case, returns the same instance. An
            // address without its hex suffix throws.
            Assert.Same(saved, StartupRoomLogin.AddRoom(saved, "LOBBY_7F0000011A2B"));
            Assert.Throws<FormatException>(() => StartupRoomLogin.AddRoom(saved, "Lobby"));
            saved = saved with
            {
                HotlistRoutes = [route],
                StartupRoomPasswords = new Dictionary<string, string> { ["Lobby_7F0000011A2B"] = StartupRoomLogin.Protect("Lobby_7F0000011A2B", "secret") },
            };
            saved.DiagnosticLogging = true;
            saved.Save();
            var loaded = ClientPreferences.Load();
            Assert.Equal(saved.StartupRoomAddresses, loaded.StartupRoomAddresses);
            Assert.Equal(route, Assert.Single(loaded.HotlistRoutes!));
            Assert.True(loaded.DiagnosticLogging);
            Assert.Equal(5 * 1024, loaded.DownloadByteLimit);
            // The password is stored through Protect, and Read finds it with a lowercase address.
            Assert.Equal("secret", StartupRoomLogin.Read(loaded, "lobby_7f0000011a2b"));
            Assert.Equal(7000, IncomingPortSettings.Load().Tcp);
            // Only the host was saved, so the port readers fall back to 7952 and 7953.
            Assert.Equal(new PeerCacheSettings("localhost", 7952, 7953), PeerCacheSettings.Load());
            File.WriteAllText(ClientPreferences.AdjacentPath, "{ damaged");
            // Damaged JSON does not throw on load. It gives defaults, with -1 for
            // AutoFindSourcesMinutes.
            Assert.Equal(-1, ClientPreferences.Load().AutoFindSourcesMinutes);
        }
        finally { File.Delete(ClientPreferences.AdjacentPath); }
    }
}
