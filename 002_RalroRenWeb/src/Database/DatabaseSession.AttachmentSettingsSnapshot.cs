/*
 * Builds an attachment settings snapshot within the caller's connection and transaction: it reads
 * the attachment scope, then the stored configuration values, derives settings and a revision from
 * those values, and returns them with the password removed. It also declares private nested
 * records and a mutable per-scope activity holder.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using MySqlConnector;
using RalroRen.Web.Navigation;
using RalroRen.Web.Attachments;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.NetworkInformation;
using RalroRen.Web.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed record UtilityColumn(
        string Name,
        string Type,
        bool Nullable,
        string Key,
        string Extra,
        string? ColumnType = null);
    private sealed record LocalWriteTarget(
        string Host,
        int Port,
        string Database,
        string Username);
    private sealed class UiActivityMemory
    {
        public string Scope;
        public UiActor? Actor;
        public IReadOnlyList<UiClick> Clicks;
        public DateTimeOffset? PersistedAt;
        public long PersistedSequence;
        public long? RowId;
        public bool InsertAttempted;

        /// <summary>
        /// A new memory starts with no clicks, no row id, InsertAttempted false and PersistedAt
        /// null.
        /// </summary>
        public UiActivityMemory(string scope, UiActor? actor)
        {
            Scope = scope;
            Actor = actor;
            Clicks = [];
        }
    }
    private sealed partial record ThumbnailGrant;

    private async Task<AttachmentSettingsSnapshot> AttachmentSettings(
        DbConnection c,
        DbTransaction tx,
        ConnectionInfo info,
        CancellationToken token)
    {
        // Both reads share c and tx, so the scope and the values come from the same transaction.
        AttachmentScope scope = await AttachmentContext(
            c,
            tx,
            info,
            null,
            token);
        Dictionary<string, string> values = await AttachmentConfigs(
            c,
            tx,
            info,
            false,
            token);
        AttachmentSettings raw = AttachmentConfiguration(values, info);
        string revision = AttachmentRevision(values);
        // The snapshot keeps the raw settings with Password set to null, plus a flag that is true
        // only when raw held a non-empty password.
        var settings = new AttachmentSettingsSnapshot(
            scope,
            revision,
            raw with { Password = null },
            !string.IsNullOrEmpty(raw.Password),
            AttachmentMaximumBytes)
        {
            // This is computed from the unredacted raw settings together with the revision.
            CompatibilityRevision = CompatibilityRevision(
                revision,
                raw)
        };
        return settings;
    }
}
