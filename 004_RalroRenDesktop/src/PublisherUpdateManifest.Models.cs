/*
 * Records for a publisher update feed; the verified form pairs an update with a flag for whether
 * it has an archive.
 */
namespace RalroRen.Desktop;

internal sealed record PublisherUpdate(string Version, string Mode, string Message)
{
public string DisplayVersion { get; init; }
}

internal sealed record PublisherUpdateManifest(int Schema, PublisherUpdate Update);

internal sealed record VerifiedPublisherUpdate(PublisherUpdate Update, bool HasArchive);
