/*
 * Groups an update catalog's metadata and its file and chunk arrays into one record.
 */
using System;

namespace Dalneto.Core;

/// <summary>
/// Record equality compares the Files and Chunks arrays by reference, not by their contents.
/// </summary>
public sealed record UpdateChunkCatalog(
    int Schema, string Purpose, string AppId, string Version,
    string Architecture, string ArchiveSha256, DateTimeOffset ExpiresAt,
    string Chunking, UpdateFile[] Files, UpdateChunk[] Chunks);
