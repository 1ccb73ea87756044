/*
 * Immutable records carry a mail draft, a reference to a source message, a delivery result and an
 * internal delivery claim, with no logic of their own.
 */
using System;
using System.Collections.Generic;

namespace RalroRen.Web.Mail;

/// <summary>
/// Only the first nine members are required; IncludeQuote defaults to true and every defaulted
/// string to empty.
/// </summary>
public sealed record MailDraft(
    Guid RequestId,
    long Revision,
    string To,
    string Cc,
    string Bcc,
    string Subject,
    string Text,
    string InReplyTo,
    IReadOnlyList<MailFile> Attachments,
    string Html = "",
    MailSourceReference? Source = null,
    Guid? DraftId = null,
    uint DraftUid = 0,
    uint DraftValidity = 0,
    string EditorHtml = "",
    string QuotedHtml = "",
    bool PlainMode = false,
    bool IncludeQuote = true,
    string EditorText = "");

/// <summary>
/// Record equality compares Attachments by array reference, not by contents.
/// </summary>
public sealed record MailSourceReference(
    string Folder,
    uint Uid,
    uint Validity,
    int[] Attachments);

public sealed record MailDelivery(string Status, string MessageId, string Warning);

internal sealed record DeliveryClaim(
    Guid Account,
    string Hash,
    string Status,
    string MessageId,
    string Warning);
