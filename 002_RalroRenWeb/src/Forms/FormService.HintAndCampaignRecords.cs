/*
 * Declares the immutable records FormService uses to carry auto-hint results, a branch form read
 * together with its layout, scope, permissions and values, and the state of a scripted campaign
 * call whose ordered trail of steps yields its notes.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.Json;
using RalroRen.Web.Mail;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Keeps hint rows together with the prompt, query and values identity they belong to, plus an
    /// expiry time.
    /// </summary>
    private sealed record HintSelection(
        FormSessionScope Scope,
        SourceAutoHints.Prompt Prompt,
        string Query,
        string ValuesIdentity,
        IReadOnlyList<SourceAutoHints.Row> Rows,
        DateTimeOffset Expires);

    /// <summary>
    /// Values is a mutable dictionary, so its contents can change after the record is built, and
    /// record equality compares it by reference.
    /// </summary>
    internal sealed record BranchFormRead(
        XmlForm Form,
        LegacyFormLayout Layout,
        FormSessionScope Scope,
        NavigationPermissionContext Permissions,
        Dictionary<string, string> Values);

    /// <summary>
    /// One step in a campaign trail.
    /// </summary>
    private sealed record CampaignFrame(string Step, string Title, string Question);

    /// <summary>
    /// Trail must not be null because Notes enumerates it, and Trail's order becomes the order of
    /// the note lines.
    /// </summary>
    private sealed record CampaignConversation(
        string Token,
        string Client,
        string ClientVersion,
        string Contact,
        string ScenarioVersion,
        string TreeVersion,
        DateTimeOffset? Started,
        CampaignFrame[] Trail,
        string History = null,
        int? Outcome = null,
        string PendingOpenToken = null,
        string HistoryAnchor = null,
        CampaignHistoryDeletion PendingHistoryDelete = null,
        string Campaign = null,
        DateOnly? FollowDate = null,
        TimeOnly? FollowTime = null)
    {
        /// <summary>The titles of the steps walked so far, one a line: the call's history notes.</summary>
        public string Notes => string.Join("\n", Trail.Select(frame => frame.Title));
    }
}
