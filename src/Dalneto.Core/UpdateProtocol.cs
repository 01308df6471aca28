namespace Dalneto.Core;

/// <summary>
/// Represents one content-addressable update chunk.
/// </summary>
/// <param name="Sha256">Store chunk SHA256.</param>
/// <param name="Bytes">Chunk byte length.</param>
/// <param name="DownloadSha256">Download chunk SHA256.</param>
/// <param name="DownloadBytes">Download byte length.</param>
public sealed record UpdateChunk(string Sha256, int Bytes, string DownloadSha256, int DownloadBytes);

/// <summary>
/// Represents one file whose bytes can be assembled by concatenating chunks in order.
/// </summary>
/// <param name="Path">Relative file path.</param>
/// <param name="Bytes">Uncompressed file byte count.</param>
/// <param name="Sha256">SHA256 of the complete file.</param>
/// <param name="Chunks">Chunk identifiers in byte order.</param>
public sealed record UpdateFile(string Path, long Bytes, string Sha256, int[] Chunks);
