/*
 * Guards invoice and receipt documents against deletion or restore while another live invoice row
 * still links to them, and empties a list's record trash in two confirmed steps. The link guard
 * rejects a document whose id_paragon_fkt points elsewhere, then looks for a live row that points
 * at it. Trash emptying first counts the trashed rows and stores a pending confirmation in the
 * shared _trashPending map under a random token. A second call must bring that token back. The
 * trash is purged only if the session scope, list definition and content fingerprint still match.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ExcelDataReader;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace RalroRen.Web.Navigation;

public sealed partial class NavigationListActionService
{
 private static async Task RequireReceiptLinksBeforeDeletionAsync(
  IReadOnlyList<KeyValuePair<string, Dictionary<string, string>>> documents,
  System.Data.Common.DbConnection connection,
  System.Data.Common.DbTransaction transaction,
  string schema,
  CancellationToken ct
 )
 {
  // Only documents that carry id_paragon_fkt and have id_dl "0" or "4" are checked; any other
  // document passes the guard untouched.
  KeyValuePair<string, Dictionary<string, string>>[] deleteDocuments = documents.Where(pair =>
   pair.Value.GetValueOrDefault("id_dl") == "0" && pair.Value.ContainsKey("id_paragon_fkt")).ToArray();
  KeyValuePair<string, Dictionary<string, string>>[] restoreDocuments = documents.Where(pair =>
   pair.Value.GetValueOrDefault("id_dl") == "4" && pair.Value.ContainsKey("id_paragon_fkt")).ToArray();
  if (deleteDocuments.Length == 0 && restoreDocuments.Length == 0)
   return;
  // A positive id_paragon_fkt must equal the document's own key: key "15" with "15" passes, with
  // "22" it throws. Values "0", or text that NumberStyles.None cannot parse (sign, spaces), skip
  // this check.
  if ((deleteDocuments.Concat(restoreDocuments)).Any(pair =>
   long.TryParse(pair.Value.GetValueOrDefault("id_paragon_fkt"), NumberStyles.None, CultureInfo.InvariantCulture, out long parsed)
   && parsed > 0
   && parsed.ToString(CultureInfo.InvariantCulture) != pair.Key))
   throw LinkedReceiptDeletion();
  var terms = new List<string>();
  var parameters = new List<(string Name, string Value)>();
  // Documents in the first group are blocked by a linking row with id_dl=4, those in the second by
  // a linking row with any other id_dl.
  AddReceiptLinkGuardTerms(deleteDocuments, "id_dl=4", terms, parameters);
  AddReceiptLinkGuardTerms(restoreDocuments, "id_dl<>4", terms, parameters);
  // The query only needs existence, so it stops at LIMIT 1. FOR UPDATE locks the found row inside
  // the caller's transaction. COALESCE treats NULL id_dt and row_status as 0, so only live rows
  // count. The schema is interpolated into the text and is not a parameter.
  await using DbCommand command = DatabaseSession.Command(connection, transaction,
   $"""
   SELECT id FROM {schema}.`dk_faktury`
   WHERE COALESCE(id_dt,0)=0 AND COALESCE(row_status,0)>=0
     AND ({string.Join(" OR ", terms)}) LIMIT 1 FOR UPDATE
   """);
  foreach ((string name, string value) in parameters) BusinessDb.AddWithValue(command.Parameters, name, value);
  if (await command.ExecuteScalarAsync(ct) is not null) throw LinkedReceiptDeletion();
 }

 /// <summary>
 /// Adds one term per document: a live invoice row other than the document that points at it
 /// through id_paragon_fkt and meets the condition. Parameters are numbered on from those already
 /// added.
 /// </summary>
 private static void AddReceiptLinkGuardTerms(
  IReadOnlyList<KeyValuePair<string, Dictionary<string, string>>> documents,
  string condition,
  List<string> terms,
  List<(string Name, string Value)> parameters)
 {
  foreach (KeyValuePair<string, Dictionary<string, string>> document in documents)
  {
   // Numbering from parameters.Count keeps names unique across both calls: two documents in the
   // first group get @receipt0 and @receipt1, and a restore document then gets @receipt2.
   string name = "@receipt" + parameters.Count.ToString(CultureInfo.InvariantCulture);
   parameters.Add((name, document.Key));
   // The same parameter appears twice, so the id<> test leaves out the document's own row.
   terms.Add($"(id_paragon_fkt={name} AND id<>{name} AND {condition})");
  }
 }

 private static ApiException LinkedReceiptDeletion() => new(422, "receipt_link_delete",
  "Dokument jest powiązany z fakturą lub paragonem. Ręczne powiązanie usuń w formularzu przed usuwaniem dokumentu. Faktura wystawiona z paragonu wymaga osobnego rozliczenia.", null)
 {IsValidation = true};

 /// <summary>
 /// Trash applies only to plain deletable lists backed by a valid table name that is neither a
 /// view_ table nor the dk_kosz table.
 /// </summary>
 internal static bool SupportsRecordTrash(NavigationItem list)
  => list.Supported && !list.NavigateOnly && list.ViewKind == "list" && list.DeleteUnsupportedReason is null
   && !list.AlternateOwnerDeletion && list.Actions.Contains("delete", StringComparer.Ordinal)
   && FormCatalog.ValidIdentifier(list.Table) && !list.Table.StartsWith("view_", StringComparison.OrdinalIgnoreCase)
   && !list.Table.Equals("dk_kosz", StringComparison.OrdinalIgnoreCase);

 public async Task<bool> HasRecordTrashAsync(string module, string menu, string item, CancellationToken ct)
 {
  NavigationItem list = catalog.Get(module, menu, item);
  if (!SupportsRecordTrash(list)) return false;
  return await database.QueryAsync(async (c, tx, info, token) =>
  {
   DatabaseSession.RecordTrashTable? trash = await database.ResolveRecordTrashAsync(configuration, c, tx, info, list, token);
   if (trash is null) return false;
   // row_status=-2 marks a trashed row; the query returns true if at least one row with a positive
   // id has it.
   await using DbCommand query = DatabaseSession.Command(c, tx,
    $"SELECT 1 FROM {trash.QualifiedTable} WHERE row_status=-2 AND id>0 LIMIT 1");
   return await query.ExecuteScalarAsync(token) is not null;
  }, ct);
 }

public async Task<NavigationTrashResult> EmptyRecordTrashAsync(
  string module,
  string menu,
  string item,
  NavigationTrashRequest request,
  CancellationToken ct
 )
 {
  NavigationItem list = catalog.GetCurrent(module, menu, item);
  if (!SupportsRecordTrash(list))
   throw TrashUnavailable();

  string definition = NavigationListActionService.DeleteDefinition(list);
 // A call with no token that is not a cancel is the first phase: it reads the snapshot without
 // purging anything and hands out a token.
 if (request.ConfirmationToken is null && !request.Cancel)
 {
  (FormSessionScope scope, var snap) = await database.QueryAsync(async (c, tx, info, token) =>
  {
   DatabaseSession.RecordTrashTable trash = await database.ResolveRecordTrashAsync(configuration, c, tx, info, list, token)
    ?? throw TrashUnavailable();
   return (trash.Scope, await DatabaseSession.ReadTrashSnapshotAsync(c, tx, trash, false, token));
  }, ct);
  if (snap.Ids.Count == 0) return new(0, null);
  DateTimeOffset now = DateTimeOffset.UtcNow;
  // Expired entries are pruned first, so the limit of 64 counts only confirmations that are still
  // valid.
  foreach (KeyValuePair<string, PendingTrash> expired in _trashPending.Where(pair => pair.Value.Expires <= now).ToArray())
   _trashPending.TryRemove(expired);
  if (_trashPending.Count >= 64) throw new ApiException(429, "trash_confirmation_limit", "Zamknij wcześniejsze potwierdzenia opróżniania kosza.", null);
  // 32 random bytes give a 64-character hex token that is valid for five minutes.
  string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
  _trashPending[token] = new(scope, definition, snap.Fingerprint, now.AddMinutes(5));
  return new(snap.Ids.Count, token);
 }

 FormSessionScope defaultScope = FormSessionScope.From(await database.GetStatusAsync(ct), module, menu + "/" + item, "List");
 // The two-argument TryRemove removes the entry only if it still holds this exact value. The token
 // therefore works once, even when requests race, and a cancel also uses it up.
 if (request.ConfirmationToken is null
 || !_trashPending.TryGetValue(request.ConfirmationToken, out PendingTrash? pending)
 || pending.Scope != defaultScope || pending.Definition != definition || pending.Expires <= DateTimeOffset.UtcNow
 || !_trashPending.TryRemove(new KeyValuePair<string, PendingTrash>(request.ConfirmationToken, pending)))
  throw TrashChanged("Potwierdzenie wygasło lub zmieniła się lista. Otwórz kosz ponownie.");
  if (request.Cancel) return new(0, null);
  return await database.MutateAsync<NavigationTrashResult>(configuration, async (c, t, info, token) =>
 {
  DatabaseSession.RecordTrashTable trash = await database.ResolveRecordTrashAsync(configuration, c, t, info, list, token)
   ?? throw TrashUnavailable();

  // Scope and definition are checked again inside the mutation, because the list may have changed
  // after the token was issued.
  if (trash.Scope != pending.Scope || NavigationListActionService.DeleteDefinition(catalog.GetCurrent(module, menu, item)) != definition)
   throw TrashChanged("Zmieniła się sesja lub definicja listy. Otwórz kosz ponownie.");
  DatabaseSession.RecordTrashSnapshot current = await DatabaseSession.ReadTrashSnapshotAsync(c, t, trash, true, token);
  // Matching fingerprints mean the purge removes exactly the set the user confirmed.
  if (current.Fingerprint != pending.Fingerprint)
   throw TrashChanged("Zawartość kosza się zmieniła. Otwórz kosz ponownie, żeby sprawdzić aktualną liczbę rekordów.");
  await database.PurgeRecordTrashAsync(c, t, info, trash, current.Ids, token);
  return new NavigationTrashResult(current.Ids.Count, null);
 }, true, ct);
 }

 /// <summary>
 /// 403 marks a list or connection that has no usable trash; TrashChanged's 409 marks a stale
 /// confirmation.
 /// </summary>
 private static ApiException TrashUnavailable() => new(
  403,
  "trash_unavailable",
  "Opróżnianie kosza tej tabeli nie jest dostępne dla bieżącego połączenia lub konta.",
  null)
 {
  IsValidation = true,
 };

 private static ApiException TrashChanged(string message)
  => new(409, "trash_changed", message, null)
  {
   IsValidation = true,
  };

}
