/*
 * Reserves a private negative relation id for one new document opened from a lifecycle action, and
 * checks the SQL the action's scripts run so that only parameterised item inserts for that
 * relation reach the child table. Create decides whether a scratch applies. The constructor swaps
 * the relation and child-table name into the shared execution context, and Dispose puts the
 * earlier values back. BeforeWrite runs ahead of each write: the first accepted insert checks that
 * the relation is free and sets a savepoint. Capture then reads the inserted rows into a draft and
 * rolls back to that savepoint.
 */
namespace RalroRen.Web.Forms;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Pascal;
using SDD = SourceDocumentDraft;

internal sealed class SourceRecordDocumentScratch : IDisposable {
  /// <summary>
  /// Capture rolls back to this savepoint, which removes the scratch item rows from the child table
  /// again.
  /// </summary>
  private const string Savepoint = "source_record_document_output";
  private readonly PascalExecutionContext context;
  /// <summary>
  /// Random relation id from -2147483646 to -1000001, because GetInt32 excludes its upper bound.
  /// BeforeWrite still checks that no rows already use it.
  /// </summary>
  private readonly long relation = -RandomNumberGenerator.GetInt32(1000001, int.MaxValue);
  /// <summary>
  /// Context values from before construction, which Dispose restores. A null previousTable means
  /// the host-value key was absent, so Dispose removes it.
  /// </summary>
  private readonly long? previousRelation;
  private readonly string? previousTable;
  private readonly bool contractInvoice;
  private DbTransaction? started; private int inserted; private bool consumed, disposed;
  internal string ParentTable { get; }
  internal string Variant { get; }
  internal string ChildTable => ParentTable + "_pr";
  /// <summary>
  /// Builds a draft with no rows only to read the owner module that draft derives from the table
  /// names and relation.
  /// </summary>
  internal string OwnerModule => new SDD(ParentTable, ChildTable, relation, []).OwnerModule;

  /// <summary>
  /// Saves the context's current draft relation and draft-table host value, then points both at
  /// this scratch so that scripts write items under its relation.
  /// </summary>
  private SourceRecordDocumentScratch(PascalExecutionContext owner, string table, string variant, bool contractInvoice) {
    context = owner; ParentTable = table; Variant = variant; this.contractInvoice = contractInvoice;
    previousRelation = owner.DraftRelationId;
    previousTable = owner.HostValues.GetValueOrDefault("document-draft:table");
    owner.DraftRelationId = relation; owner.HostValues["document-draft:table"] = ChildTable;
  }

  /// <summary>
  /// Returns a scratch only for a native record with no active draft. The action's scripts must
  /// hold exactly one distinct open call for a new record (id normalising to "0") of a
  /// parent-bearing form on one of the four document tables, and no DuplicateRow call. An empty
  /// variant literal counts as "default", so ("dk_faktury", "") and ("dk_faktury", "default") are
  /// one target.
  /// </summary>
  internal static SourceRecordDocumentScratch? Create(FormLifecyclePlan plan, FormLifecycleEvent action, PascalExecutionContext context) {
    if (!plan.NativeRecord || context.DraftRelationId.HasValue || SDD.Get(context) is not null) return null;
    var requirements = action.Scripts.SelectMany(script => script.Script.InspectNativeCalls(action.Hooks.ToArray())).ToArray();
    var targets = requirements.Where(call => NativeFormHandoff.IsOpenFunction(call.Name) && !SourceFormOpenArguments.IsNoParent(call.Name) && call.LiteralArguments.Count >= 3 && call.LiteralArguments[2] is { } recordId && SourceFormOpenArguments.NormalizeRecordId(recordId) == "0" && call.LiteralArguments[0] is "dk_dokumenty" or "dk_zamowienia" or "dk_oferty" or "dk_faktury" && call.LiteralArguments[1] is not null)
      .Select(call => (call.LiteralArguments[0], call.LiteralArguments[1] == "" ? "default" : call.LiteralArguments[1])).Distinct().ToArray();
    return targets.Length == 1 && !requirements.Any(call => call.MemberName?.Equals("DuplicateRow", StringComparison.OrdinalIgnoreCase) ?? false)
      ? new(context, targets[0].Item1, targets[0].Item2, action.ContractInvoice) : null;
  }

  /// <summary>
  /// For a contract invoice inside mnUtworzFakture, the only write allowed deletes dk_faktury_pr
  /// rows whose id_dokumentu is minus the user id, e.g. "- 17" for user 17. That write becomes
  /// SELECT 0, a no-op, and any other write throws. Outside that call site the SQL passes
  /// unchanged.
  /// </summary>
  internal string ScopeContractInvoiceWrite(string sql) {
    if (contractInvoice && context.ActiveHostCallSite is { UnitName: "dk_rejestr_umow", Routine: "mnUtworzFakture" } && context.LoginIdentity is { } identity) {
      var tokens = PascalDatabaseHost.ExactTokens(sql, true);
      if (!tokens.SequenceEqual(["DELETE", "FROM", "dk_faktury_pr", "WHERE", "id_dokumentu", "=", "-", identity.UserId], StringComparer.OrdinalIgnoreCase)) throw Failure("Nieobsługiwany zapis przygotowania faktury z umowy.");
      return "SELECT 0";
    }
    return sql;
  }

  /// <summary>
  /// Accepts only an fgeneruj_dec UPDATE of this scratch's own dk_faktury_pr rows that sets
  /// s_stawka_vat_dec and then k_stawka_vat_dec. Each expression may use only whitelisted tokens,
  /// digits and quoted literals of digits, percent signs, e or x. Regex.Match throws if it exceeds
  /// the 100 ms timeout.
  /// </summary>
  private bool IsContractVatUpdate(string sql) {
    if (!(contractInvoice && context.ActiveHostCallSite is { UnitName: "functions_napraw", Routine: "fgeneruj_dec" })) return false;
    var match = Regex.Match(sql, @"\A\s*UPDATE\s+dk_faktury_pr\s+SET\s+(?<values>.+?)\s+WHERE\s+1\s*=\s*1\s+AND\s+dk_faktury_pr\.id_dokumentu\s*=\s*(?<id>-\d+)\s*\z", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    if (!match.Success || match.Groups["id"].Value != relation.ToString(CultureInfo.InvariantCulture)) return false;
    var values = SourceReadTableQuery.SplitProjection(match.Groups["values"].Value).ToArray();
    if (values.Length != 2) return false;
    string[] expectedColumns = ["s_stawka_vat_dec", "k_stawka_vat_dec"];
    if (!values.Select(value => value.Split('=', 2)[0].Trim()).SequenceEqual(expectedColumns, StringComparer.OrdinalIgnoreCase)) return false;
    return values.All(value => PascalDatabaseHost.ExactTokens(value[(value.IndexOf('=') + 1)..], true)
      .All(token => ContractVatTokens.Contains(token) || token.All(char.IsAsciiDigit) || Regex.IsMatch(token, @"\A'[0-9%eExX]*'\z", RegexOptions.CultureInvariant)));
  }

  /// <summary>
  /// Only before capture, for record id "0" on the same table and variant; an empty variant is read
  /// as "default".
  /// </summary>
  internal bool Matches(string table, string variant, string id) => !consumed && id == "0" && table == ParentTable && (variant.Length == 0 ? "default" : variant) == Variant;
  /// <summary>
  /// SELECT batches pass, and other writes pass until item inserts start. After that, the only
  /// write allowed besides further inserts is a lone VAT update on the same transaction. A
  /// child-table insert, plain or schema-qualified, must come alone in a transaction while the
  /// context still points at this scratch.
  /// </summary>
  internal void BeforeWrite(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, CancellationToken ct, string sql, IReadOnlyList<(string, object?)> parameters) {
    if (disposed) return;
    var batches = PascalSqlWriteBatch.Split(sql);
    foreach (var batch in batches) {
      var tokens = PascalDatabaseHost.ExactTokens(batch, true);
      if (tokens[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase)) continue;
      bool selected = tokens.Count > 2 && tokens[0].Equals("INSERT", StringComparison.OrdinalIgnoreCase)
        && tokens[1].Equals("INTO", StringComparison.OrdinalIgnoreCase) && (tokens[2].Equals(ChildTable, StringComparison.OrdinalIgnoreCase)
        || tokens.Count > 4 && tokens[3] == "." && tokens[4].Equals(ChildTable, StringComparison.OrdinalIgnoreCase));
      if (!selected) { if (started is not null && !(ReferenceEquals(started, transaction) && batches.Count == 1 && IsContractVatUpdate(batch))) throw Failure("Pozycje nowego dokumentu muszą być ostatnim etapem zapisu przed otwarciem jego formularza."); continue; }
      if (consumed || transaction is null || batches.Count != 1 || context.DraftRelationId != relation || context.HostValues.GetValueOrDefault("document-draft:table") != ChildTable) throw Failure("Zmienił się zakres roboczych pozycji dokumentu.");
      int count = RequirePrivateInsert(tokens, parameters);
      // The cap is on the total across calls: 150 earlier rows plus a 60-row insert makes 210,
      // which fails.
      if (inserted + count > 200) throw Failure("Nowy dokument obsługuje do 200 pozycji.");
      if (started is null) {
        // Before the first insert, this locks and looks for any existing row under the relation; a
        // hit means the random id is already taken.
        using var command = DatabaseSession.Command(connection, transaction, "SELECT id FROM " + DatabaseSession.Identifier(info.Database) + "." + DatabaseSession.Identifier(ChildTable) + " WHERE id_dokumentu=@relation LIMIT 1 FOR UPDATE");
        BusinessDb.AddWithValue(command.Parameters, "@relation", relation);
        if (command.ExecuteScalarAsync(ct).GetAwaiter().GetResult() is not null) throw Failure("Relacja robocza jest już zajęta.");
        // The savepoint comes before the first insert runs, so rolling back to it in Capture
        // undoes the scratch rows.
        Execute(connection, transaction, ct, "SAVEPOINT " + Savepoint); started = transaction;
      } else if (!ReferenceEquals(started, transaction)) throw Failure("Pozycje dokumentu nie mogą przechodzić do innej transakcji przed otwarciem formularza.");
      inserted += count;
    }
  }

  internal int RequirePrivateInsert(IReadOnlyList<string> tokens, IReadOnlyList<(string Name, object? Value)> parameters) {
    int index = tokens.Count > 4 && tokens[3] == "." && tokens[4].Equals(ChildTable, StringComparison.OrdinalIgnoreCase) ? 5 : 3;
    void Need(string expected) { if (index >= tokens.Count || !tokens[index++].Equals(expected, StringComparison.OrdinalIgnoreCase)) throw Failure("Pozycje wymagają typowanego INSERT VALUES."); }
    Need("(");
    var names = new List<string>();
    while (index < tokens.Count) {
      string name = tokens[index++];
      if (!FormCatalog.ValidIdentifier(name) || name.Equals("id", StringComparison.OrdinalIgnoreCase) || names.Contains(name, StringComparer.OrdinalIgnoreCase)) throw Failure("Niepoprawne kolumny nowej pozycji.");
      names.Add(name);
      if (index < tokens.Count && tokens[index] == ")") { index++; break; }
      Need(",");
    }
    int relationColumn = names.FindIndex(name => name.Equals("id_dokumentu", StringComparison.OrdinalIgnoreCase));
    if (relationColumn < 0) throw Failure("Brakuje relacji pozycji do nowego dokumentu.");
    Need("VALUES");
    var values = parameters.ToDictionary(parameter => parameter.Name, parameter => parameter.Value, StringComparer.OrdinalIgnoreCase);
    int count = 0;
    do {
      Need("(");
      for (int i = 0; i < names.Count; i++) {
        Need("@");
        if (index >= tokens.Count || !values.TryGetValue("@" + tokens[index++], out var value)) throw Failure("Pozycja wymaga wartości parametrycznych.");
        if (i == relationColumn && Convert.ToString(value, CultureInfo.InvariantCulture) != relation.ToString(CultureInfo.InvariantCulture)) throw Failure("Pozycja wskazuje obcy bufor dokumentu.");
        if (i < names.Count - 1) Need(",");
      }
      Need(")"); count++;
      if (index == tokens.Count) break;
      Need(",");
    } while (index < tokens.Count);
    return count;
  }

  /// <summary>
  /// With no inserts, this marks the scratch consumed, disposes it and returns null. Otherwise it
  /// reads the rows on the same transaction and requires the count to match the inserts seen. It
  /// then binds the draft to a fresh new-record context and removes the rows by rolling back to and
  /// releasing the savepoint.
  /// </summary>
  internal SourceDocumentDraft? Capture(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, CancellationToken ct) {
    if (consumed) throw Failure("Pozycje tego otwarcia zostały już przekazane.");
    if (started is null) { consumed = true; Dispose(); return null; }
    if (!ReferenceEquals(started, transaction)) throw Failure("Zmieniła się transakcja pozycji.");
    var draft = SDD.CaptureAsync(connection, transaction, info, relation, ct, ParentTable, Variant, false).GetAwaiter().GetResult();
    if (draft.Rows.Count != inserted) throw Failure("Liczba przygotowanych pozycji zmieniła się przed otwarciem.");
    draft.Bind(new PascalExecutionContext(new Dictionary<string, string>(), "0", ParentTable, "new"));
    Execute(connection, transaction, ct, "ROLLBACK TO SAVEPOINT " + Savepoint);
    Execute(connection, transaction, ct, "RELEASE SAVEPOINT " + Savepoint);
    started = null; consumed = true; Dispose();
    return draft;
  }
  internal void RequireCompleted() { if (started is not null) throw Failure("Przygotowane pozycje nie zostały przekazane do formularza. Wycofano operację."); }
  /// <summary>
  /// A second call does nothing. Once disposed, the scratch is ignored by BeforeWrite.
  /// </summary>
  public void Dispose() {
    if (disposed) return; disposed = true; context.DraftRelationId = previousRelation;
    if (previousTable is null) context.HostValues.Remove("document-draft:table"); else context.HostValues["document-draft:table"] = previousTable;
  }
  private static void Execute(DbConnection c, DbTransaction tx, CancellationToken ct, string sql) { using var cmd = DatabaseSession.Command(c, tx, sql); cmd.ExecuteNonQueryAsync(ct).GetAwaiter().GetResult(); }
  private static ApiException Failure(string message) => SDD.Failure(message);
  private static readonly HashSet<string> ContractVatTokens = new(StringComparer.OrdinalIgnoreCase) {
    "TRIM", "CAST", "IFNULL", "CASE", "WHEN", "THEN", "ELSE", "END", "AS", "DECIMAL", "LIKE", "OR",
    "dk_faktury_pr", "stawka_vat", "k_stawka_vat", ".", "(", ")", ",", "*"
  };
}
