namespace RalroRen.Web.Devices;

/// <summary>
/// The import state of one BioSys reader: how many of its punches were imported, the SHA-256 of
/// those rows as hex, and the generation that grows each time the reader memory was cleared.
/// </summary>
internal sealed record BioSysCheckpoint(uint Count, string Digest, ulong HistoryGeneration);
