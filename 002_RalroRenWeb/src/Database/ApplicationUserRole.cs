namespace RalroRen.Web.Database;

/// <summary>
/// The user roles (dk_users.status) that the session treats specially. Role 0 administers the
/// database; role 6 is granted only what its permission rows allow; role 9 reads through a
/// branch-limited read-only profile (LegacyPermissionPolicy).
/// </summary>
internal enum ApplicationUserRole
{
    Administrator = 0,
    External = 6,
    ReadOnlyOperator = 9
}
