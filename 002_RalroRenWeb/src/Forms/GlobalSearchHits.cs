namespace RalroRen.Web.Forms;

// Caller-owned hit snapshot.
internal sealed record GlobalSearchHits(IReadOnlyList<GlobalSearchHit> Hits, bool Truncated);
