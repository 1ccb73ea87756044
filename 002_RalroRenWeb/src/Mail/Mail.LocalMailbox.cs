/*
 * Declares immutable records for mail folders, message summaries, search criteria and a page of
 * messages, holding data without behavior.
 */
using System;
using System.Collections.Generic;

namespace RalroRen.Web.Mail {

    public sealed record LocalMailFolder(string Name, string Caption, string Kind) {
        public int? Unread { get; init; }
    }

    public sealed record LocalMailMessage(
        uint Uid,
        string Subject,
        string From,
        string Date,
        bool Seen,
        uint Size,
        bool Starred,
        bool HasAttachments
    ) {
        /// <summary>
        /// Defaults to an empty array, so a message built without labels has none rather than null.
        /// </summary>
        public Guid[] Labels { get; init; } = [];
        public int AttachmentCount { get; init; }
    }

    /// <summary>
    /// Every parameter has a default, so new MailSearch() gives empty strings and false flags.
    /// </summary>
    public sealed record MailSearch(
        string From = "",
        string To = "",
        string Subject = "",
        string After = "",
        string Before = "",
        bool Unread = false,
        bool Starred = false,
        bool Attachments = false,
        string Label = ""
    );

    public sealed record LocalMailPage(
        uint UidValidity,
        int Total,
        IReadOnlyList<LocalMailMessage> Messages,
        string? Next
    ) {
        public string? Cursor { get; init; }
    }
}
