namespace WinMX.Core;

/// <summary>
/// One packet from a chat room. Types: 102 join accepted; 111 roster entry, 118 arrival, 114 update
/// or rename (PreviousUser), 115 departure; 201 chat (Text is the speaker, ": " and the line); 203
/// action; 210 room notice, 211 reply to this client; 300 topic; 301 room renamed; 400 redirect (Text
/// is the room address); 32320 typing; 39173 server name.
/// </summary>
public sealed record RoomMessage(int Type, string Text = "", Participant? User = null,
    Participant? PreviousUser = null, string? Speaker = null, bool? Typing = null)
{
    internal byte[] ToPayload()
    {
        var writer = new PacketWriter().Text(Text).OptionalText(Speaker)
            .Byte(Typing switch { null => 0, false => 1, true => 2 });
        foreach (var person in new[] { User, PreviousUser })
            if (person is null) writer.Byte(0); else person.Write(writer.Byte(1));
        return writer.ToArray();
    }

    internal static RoomMessage FromPayload(int type, byte[] payload)
    {
        var reader = new PacketReader(payload);
        var text = reader.Text();
        var speaker = reader.OptionalText();
        bool? typing = reader.Byte() switch { 0 => null, 1 => false, _ => true };
        var user = reader.Byte() == 0 ? null : Participant.Read(reader);
        var previous = reader.Byte() == 0 ? null : Participant.Read(reader);
        return new(type, text, user, previous, speaker, typing);
    }
}
