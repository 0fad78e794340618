using System.Security.Cryptography;

namespace WinMX.Core;

/// <summary>
/// The stream cipher of a chat-room connection, shared by RoomSession and HostedRoom. The client
/// opens with <see cref="Magic"/>, a mode byte (1 ciphered, 0 plain) and a 16-byte nonce; the room
/// answers with its own 16-byte nonce. Each direction then XORs its bytes with SHA-256 blocks of
/// (client nonce, room nonce, direction, block counter).
/// </summary>
public sealed class WinMxChatCipher
{
    internal static readonly byte[] Magic = "WMXR"u8.ToArray();
    internal const int NonceLength = 16;
    private readonly Keystream send = new(), receive = new();

    /// <param name="encrypt">False keeps the stream plain after the handshake, as the web bridge asks.</param>
    public WinMxChatCipher(bool encrypt = true) => Encrypt = encrypt;

    internal bool Encrypt { get; }

    /// <summary>The opening bytes a client sends, with a fresh nonce.</summary>
    internal byte[] Hello(out byte[] clientNonce)
    {
        clientNonce = new byte[NonceLength];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(clientNonce);
        return [.. Magic, (byte)(Encrypt ? 1 : 0), .. clientNonce];
    }

    /// <summary>Keys both directions once the two nonces are known.</summary>
    internal void Start(byte[] clientNonce, byte[] roomNonce, bool room)
    {
        if (!Encrypt) return;
        send.Key([.. clientNonce, .. roomNonce, (byte)(room ? 1 : 0)]);
        receive.Key([.. clientNonce, .. roomNonce, (byte)(room ? 0 : 1)]);
    }

    internal void Seal(byte[] buffer, int offset, int count) { if (Encrypt) send.Apply(buffer, offset, count); }

    internal void Open(byte[] buffer, int offset, int count) { if (Encrypt) receive.Apply(buffer, offset, count); }

    private sealed class Keystream
    {
        private byte[] seed = [];
        private readonly byte[] block = new byte[32];
        private long counter;
        private int used = 32;

        public void Key(byte[] value) { seed = value; counter = 0; used = 32; }

        public void Apply(byte[] buffer, int offset, int count)
        {
            using var sha = SHA256.Create();
            for (var i = 0; i < count; i++)
            {
                if (used == block.Length)
                {
                    var input = seed.Concat(BitConverter.GetBytes(counter++)).ToArray();
                    Buffer.BlockCopy(sha.ComputeHash(input), 0, block, 0, block.Length);
                    used = 0;
                }
                buffer[offset + i] ^= block[used++];
            }
        }
    }
}
