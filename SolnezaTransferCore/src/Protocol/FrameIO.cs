/*
 * Splits a byte stream into typed frames. Control messages are sent as UTF-8 JSON and file chunks
 * as raw bytes. The reader returns null only when the stream ends cleanly at a frame boundary.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Solneza.Transfer.Core.Protocol;

// Trame : 1 octet FrameType, longueur de la charge (int32 gros-boutiste), charge.
public static class FrameIO
{
    /// <summary>
    /// One type byte plus a four-byte length.
    /// </summary>
    private const int HeaderSize = 5;

    public static Task WriteControlAsync(Stream stream, ControlMessage message, CancellationToken ct = default)
        => WriteFrameAsync(stream, FrameType.ControlJson, JsonSerializer.SerializeToUtf8Bytes(message), ct);

    public static Task WriteChunkAsync(Stream stream, ReadOnlyMemory<byte> data, CancellationToken ct = default)
        => WriteFrameAsync(stream, FrameType.FileChunk, data, ct);

    private static async Task WriteFrameAsync(Stream stream, FrameType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var header = new byte[HeaderSize];
        header[0] = (byte)type;
        // Example: a 300-byte payload gives the length bytes 00 00 01 2C after the type byte.
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
        // Header and payload are two separate writes, so two tasks writing to the same stream at
        // once could interleave their frames.
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(payload, ct);
    }

    // Null quand le flux se termine proprement entre deux trames.
    public static async Task<(FrameType Type, byte[] Payload)?> ReadFrameAsync(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[HeaderSize];
        // With throwOnEndOfStream false, a clean close (0 bytes) can be told apart from a header
        // cut short partway.
        int read = await stream.ReadAtLeastAsync(header, HeaderSize, throwOnEndOfStream: false, ct);
        if (read == 0) return null;
        if (read < HeaderSize) throw new EndOfStreamException("En-tête de trame incomplet.");

        var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
        // Throws EndOfStreamException if the stream ends before the whole payload has arrived; an
        // empty payload returns at once.
        await stream.ReadExactlyAsync(payload, ct);
        return ((FrameType)header[0], payload);
    }

    /// <summary>
    /// Returns null at the clean end of the stream and throws if the next frame is not a control
    /// frame.
    /// </summary>
    public static async Task<ControlMessage?> ReadControlAsync(Stream stream, CancellationToken ct = default)
    {
        var frame = await ReadFrameAsync(stream, ct);
        if (frame is null) return null;
        if (frame.Value.Type != FrameType.ControlJson) throw new InvalidDataException("Message de contrôle attendu.");
        return JsonSerializer.Deserialize<ControlMessage>(frame.Value.Payload);
    }
}
