/*
 * Frames JSON messages on a stream as a 4-byte little-endian length followed by that many UTF-8
 * bytes. Reader and writer share options: web naming, depth 16, and unknown members rejected, so
 * both sides need matching record shapes.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalneto.Core;

public static class NetworkServiceProtocol
{
    public const string PipeName = "Zond.NetworkService.v1";
    public const string ServiceName = "ZondNetworkService";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var n = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before allocating, so a header claiming 1,000,000 bytes throws. A
        // length of 2 is the size of "{}".
        if (n is < 2 or > 65536) throw new InvalidDataException("Invalid message size.");
        var data = new byte[n];
        await stream.ReadExactlyAsync(data, ct);
        // A body of JSON null deserializes to null and is reported as empty.
        return JsonSerializer.Deserialize<T>(data, Json) ?? throw new InvalidDataException("Empty message.");
    }

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        // This is the same limit the reader enforces, so oversized messages fail before sending.
        if (data.Length > 65536) throw new InvalidDataException("Invalid message size.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(data, ct);
        await stream.FlushAsync(ct);
    }
}
