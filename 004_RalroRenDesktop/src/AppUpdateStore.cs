/*
 * Declares immutable records for update data: a manifest of releases and revoked versions, package
 * file lists with size and hash per path, and installed releases tied to directories, combined
 * into one store.
 */
using System;

namespace RalroRen.Desktop;

internal sealed record AppManifest(
    int Schema,
    long Revision,
    DateTimeOffset GeneratedAt,
    AppRelease[] Releases,
    AppRevocation[] RevokedVersions);

internal sealed record AppPackageFile(
    string Path,
    long Size,
    string Sha256);

internal sealed record AppPackage(
    int Schema,
    string Version,
    string Platform,
    string Edition,
    string Compatibility,
    AppPackageFile[] Files);

internal sealed record AppInstalled(
    AppRelease Release,
    string Directory,
    bool Baseline);

/// <summary>
/// Records compare by value, so two stores with equal fields are equal; CheckedAt is nullable and
/// may be absent.
/// </summary>
internal sealed record AppUpdateStore(
    int Schema,
    long Revision,
    string ManifestHash,
    DateTimeOffset? CheckedAt,
    AppRelease[] Releases,
    AppRevocation[] RevokedVersions,
    AppInstalled[] Installed,
    string SelectedVersion);

internal sealed record AppStableCatalog(AppManifest Manifest, string Hash);
