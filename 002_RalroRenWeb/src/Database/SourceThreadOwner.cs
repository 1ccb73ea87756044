namespace RalroRen.Web.Database;

/// <summary>Connection and login times, user and branch of the session that owns a source thread.</summary>
internal sealed record SourceThreadOwner(DateTimeOffset Connection, DateTimeOffset Login,
    string User, string Branch);
