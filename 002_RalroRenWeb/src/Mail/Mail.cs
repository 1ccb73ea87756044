/*
 * Immutable records carry one batch action over message UIDs in a folder, and its outcome.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalroRen.Web.Mail;

public sealed record MailBatch(string Folder, uint Validity, uint[] Uids, string Action, string Target = "", long Revision = 0);
public sealed record MailBatchResult(int Changed, string Target);
