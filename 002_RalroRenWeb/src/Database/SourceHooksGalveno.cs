/*
 * Two immutable records: one groups attachment items under a key with an uncertain count, the
 * other pairs two strings with a download.
 */
using RalroRen.Web.Attachments;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace RalroRen.Web.Database;

internal sealed record GalvenoBatch(
    string Key,
    IReadOnlyList<AttachmentItem> Files,
    int Uncertain
);

internal sealed record GalvenoClaim(
    string Marker,
    string Previous,
    AttachmentDownload File
);
