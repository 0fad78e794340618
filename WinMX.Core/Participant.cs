namespace WinMX.Core;

/// <summary>One person in a chat room's roster, as the room announces them.</summary>
/// <param name="Name">The full login (screen name and id suffix), possibly with colour codes.</param>
/// <param name="PrimaryAddress">The WPN primary's IPv4 address (network order); 0 when unknown.</param>
public sealed record Participant(string Name, ConnectionType Speed, uint Files, uint PrimaryAddress = 0,
    ushort PrimaryPort = 0, RoomRank Rank = RoomRank.None)
{
    public bool IsAdmin => Rank is RoomRank.Co or RoomRank.Operator;

    /// <summary>The same person across updates: same name and address, whatever the rank or files.</summary>
    public bool SameIdentity(Participant other) =>
        Name == other.Name && PrimaryAddress == other.PrimaryAddress && PrimaryPort == other.PrimaryPort;

    internal void Write(PacketWriter writer) => writer.Text(Name).Byte((int)Speed).UInt32(Files)
        .UInt32(PrimaryAddress).UInt16(PrimaryPort).Byte((int)Rank);

    internal static Participant Read(PacketReader reader) => new(reader.Text(), (ConnectionType)reader.Byte(),
        reader.UInt32(), reader.UInt32(), (ushort)reader.UInt16(), (RoomRank)reader.Byte());
}
