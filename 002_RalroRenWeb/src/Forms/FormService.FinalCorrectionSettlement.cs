/*
 * Checks and fingerprints the advance-invoice group settled by a final invoice, and snapshots an
 * order's lines under a row lock. The settlement method reads the settled balance first, then runs
 * one joined query that returns a row per member document and line. It enforces the membership
 * rules as rows stream and hashes each row into one of two SHA-256 digests. The order method locks
 * up to 200 lines and returns them as string maps plus a JSON hash. Both run on the caller's
 * connection and transaction, so their reads and locks end with the caller's commit.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>Reads one final invoice, all settlement posts and every advance/correction member in one consistent transaction.</summary>
    private static async Task<FinalCorrectionSettlement> GetFinalCorrectionSettlementAsync(string basisId, DbConnection connection, DbTransaction transaction, ConnectionInfo info, CancellationToken ct, bool validateMembership = true)
    {
        // The balance read is awaited to completion before this method opens its own command and
        // reader on the same connection.
        FinalCorrectionBalance settled = await ReadFinalCorrectionBalanceAsync(basisId, connection, transaction, info, ct).ConfigureAwait(false);
        string q = DatabaseSession.Identifier(info.Database);
        // Member a is the basis itself, any document in its advance group (only when the group id
        // is positive), or any active non-proforma id_dl=6, id_dt=0 document of the same order.
        // original resolves a correction only to a plain active advance of the same group and
        // order, and corrected_position resolves a line only inside that original. <=> is MySQL
        // null-safe equality, and BINARY makes the currency comparison byte-exact.
        await using DbCommand cmd = DatabaseSession.Command(connection, transaction, $"""
SELECT a.id=f.id,
    a.id<>f.id AND a.id_faktury_zal=f.id_faktury_zal AND f.id_faktury_zal>0
        AND a.id_dt=0 AND a.koncowa=1 AND COALESCE(a.id_korektyref,0)=0
        AND COALESCE(a.row_status,0)=0 AS duplicate_final,
    a.id<>f.id AND COALESCE(a.row_status,0)=0 AND COALESCE(a.proforma,0)=0 AND (
        (a.id_dl NOT IN (4,6) AND p.id IS NOT NULL) OR
        (a.id_dl=6 AND (
            COALESCE(f.id_faktury_zal,0)<=0 OR NOT (a.id_faktury_zal <=> f.id_faktury_zal)
            OR NOT (a.id_dt <=> 0) OR COALESCE(a.koncowa,0)<>0
            OR NOT (a.id_zamowienia <=> f.id_zamowienia) OR NOT (a.id_oddzial <=> f.id_oddzial)
            OR NOT (a.a_id <=> f.a_id) OR NOT (BINARY a.waluta_kod <=> BINARY f.waluta_kod)
            OR (COALESCE(a.id_korektyref,0)<>0 AND original.id IS NULL)
        ))
    ) AS invalid_member,
    CASE WHEN a.id<>f.id AND a.id_dl=6 AND a.id_dt=0 AND a.id_korektyref>0
        AND COALESCE(a.row_status,0)=0 AND COALESCE(a.proforma,0)=0 AND p.id IS NOT NULL
        THEN a.id_korektyref END AS advance_correction_basis,
    corrected_position.id AS advance_source_position,
    f.id_faktury_zal AS settlement_group,f.id_zamowienia,a.id AS settlement_member_id,a.id_dl,a.id_dt,a.koncowa,a.id_korektyref,a.id_zamowienia,
    a.id_oddzial,a.a_id,a.proforma,a.row_status,a.waluta_kod,a.waluta_kurs,a.data_dokumentu,a.typ_obliczen_sprzedaz,
    p.id AS settlement_position,p.sztuk,p.s_cena_netto,p.s_cena_brutto,p.stawka_vat,p.s_stawka_vat_dec,p.id_korekty_pr,p.typ,p.id_zam_pr
FROM {q}.`dk_faktury` f
JOIN {q}.`dk_faktury` a ON a.id=f.id OR a.id_faktury_zal=f.id_faktury_zal AND f.id_faktury_zal>0
    OR f.id_zamowienia>0 AND a.id_zamowienia=f.id_zamowienia AND a.id_dt=0 AND a.id_dl=6
        AND COALESCE(a.row_status,0)=0 AND COALESCE(a.proforma,0)=0
LEFT JOIN {q}.`dk_faktury` original ON a.id_dl=6 AND original.id=a.id_korektyref AND original.id_dl=6
    AND original.id_dt=0 AND COALESCE(original.koncowa,0)=0 AND COALESCE(original.id_korektyref,0)=0
    AND COALESCE(original.row_status,0)=0 AND COALESCE(original.proforma,0)=0
    AND original.id_faktury_zal=f.id_faktury_zal AND original.id_zamowienia <=> f.id_zamowienia
LEFT JOIN {q}.`dk_faktury_pr` p ON p.id_dokumentu=a.id
LEFT JOIN {q}.`dk_faktury_pr` corrected_position ON corrected_position.id=p.id_korekty_pr
    AND corrected_position.id_dokumentu=original.id
WHERE f.id=@basis
ORDER BY a.id,p.id
""");
        BusinessDb.AddWithValue(cmd.Parameters, "@basis", basisId);
        using IncrementalHash includeHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256), settlementHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // iGroup also marks where the hashed columns start, from settlement_group through the last
        // line field.
        int iFinal = reader.GetOrdinal("duplicate_final"), iMember = reader.GetOrdinal("invalid_member");
        int iAdvanceBasis = reader.GetOrdinal("advance_correction_basis");
        int iSource = reader.GetOrdinal("advance_source_position");
        int iMemberId = reader.GetOrdinal("settlement_member_id");
        int iPosition = reader.GetOrdinal("settlement_position");
        int iCorrection = reader.GetOrdinal("id_korekty_pr");
        int iGroup = reader.GetOrdinal("settlement_group");
        // advances maps an advance to the one correction allowed to change it, and sourcePositions
        // maps a corrected advance line to the correction line that changes it.
        Dictionary<long, long> advances = [];
        Dictionary<long, long> sourcePositions = [];
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // The checks run only when validateMembership is true; otherwise rows are only hashed.
            if (validateMembership && !reader.IsDBNull(iFinal) && reader.GetBoolean(iFinal))
                throw new ApiException(422, "invoice_final_correction_duplicate_final",
                    $"Faktury końcowe ID {basisId} i {reader.GetInt64(iMemberId)} rozliczają tę samą grupę zaliczek ID {reader.GetInt64(iGroup)}. "
                    + "Rejestr może wykazać saldo dwukrotnie. Zmiany wycofano.") { IsValidation = true };
            // This flags another active document that has lines but is not id_dl 4 or 6. It also
            // flags an id_dl 6 document whose group, order, branch, a_id, currency, id_dt, final
            // flag or correction reference don't match.
            if (validateMembership && !reader.IsDBNull(iMember) && reader.GetBoolean(iMember))
                throw new ApiException(422, "invoice_final_correction_invalid_group",
                    $"Dokument ID {reader.GetInt64(iMemberId)} ma niespójne powiązanie z grupą zaliczek faktury końcowej ID {basisId}. "
                    + "Sprawdź grupę, zamówienie i podstawę korekty przed wystawieniem lub zapisem.") { IsValidation = true };
            if (validateMembership && !reader.IsDBNull(iAdvanceBasis))
            {
                long advance = reader.GetInt64(iAdvanceBasis), correction = reader.GetInt64(iMemberId);
                if (!advances.TryAdd(advance, correction) && advances[advance] != correction)
                    throw new ApiException(422, "invoice_final_correction_duplicate_advance",
                        $"Zaliczka (ID {advance}) ma w grupie dwie aktywne korekty (ID {advances[advance]} i {correction}). "
                        + "Obie zmieniają saldo faktury końcowej. Sprawdź, która korekta ma pozostać aktywna.") { IsValidation = true };
                // Lines without id_korekty_pr skip the line checks.
                long source = reader.IsDBNull(iCorrection) ? 0 : reader.GetInt64(iCorrection);
                if (source != 0)
                {
                    long correctionPosition = reader.GetInt64(iPosition);
                    // A null corrected_position means the referenced line isn't in the resolved
                    // original advance.
                    if (reader.IsDBNull(iSource))
                        throw new ApiException(422, "invoice_final_correction_advance_line_basis",
                            $"Pozycja ID {correctionPosition} korekty zaliczki ID {correction} wskazuje pozycję ID {source} spoza zaliczki ID {advance}. "
                            + "Zmiany wycofano.") { IsValidation = true };
                    // Keyed by the advance line alone, so two correction lines aimed at one
                    // advance line throw even within one correction.
                    if (!sourcePositions.TryAdd(source, correctionPosition))
                        throw new ApiException(422, "invoice_final_correction_duplicate_advance_line",
                            $"Pozycje ID {sourcePositions[source]} i {correctionPosition} korekty zaliczki ID {correction} zmieniają tę samą pozycję ID {source} "
                            + $"zaliczki ID {advance}. Saldo faktury końcowej mogłoby uwzględnić zmianę dwukrotnie. Zmiany wycofano.") { IsValidation = true };
                }
            }
            // include-membership is keyed by SQL predicate; settlement uses every ordered immutable invoice/position field
            IncrementalHash target = reader.GetBoolean(0) ? includeHash : settlementHash;
            // Each row becomes a JSON array of invariant-culture strings, with NULL written as
            // "\0". Rows are appended in the query's a.id,p.id order, so each digest depends on
            // both row order and values.
            target.AppendData(JsonSerializer.SerializeToUtf8Bytes(Enumerable.Range(iGroup, reader.FieldCount - iGroup).Select(i => reader.IsDBNull(i) ? "\0" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)!).ToArray()));
        }
        return new FinalCorrectionSettlement(settled, Convert.ToHexString(includeHash.GetHashAndReset()), Convert.ToHexString(settlementHash.GetHashAndReset()));
    }

    /// <summary>Returns only explicitly requested order rows, locked until the caller's final save commits.</summary>
    private static async Task<(IReadOnlyList<Dictionary<string,string>> Rows,string Fingerprint)> ReadInvoiceOrderSnapshotAsync(DbConnection connection,DbTransaction transaction,ConnectionInfo info,string order,CancellationToken ct)
    {
        await RequireTransactionalTable(connection,transaction,info.Database,"dk_zamowienia_pr",ct).ConfigureAwait(false);
        // LIMIT 201 reads one row past the cap, which detects overflow without a separate count.
        // FOR UPDATE holds the lines until the transaction ends.
        await using DbCommand cmd=DatabaseSession.Command(connection,transaction,
            $"SELECT id AS id_zam_pr,id_produktu,nazwa,symbol,typ,jednostka,sztuk,s_cena_brutto,s_cena_netto,stawka_vat,s_stawka_vat_dec,id_magazynu FROM {DatabaseSession.Identifier(info.Database)}.`dk_zamowienia_pr` WHERE id_dokumentu=@order ORDER BY id LIMIT 201 FOR UPDATE");
        BusinessDb.AddWithValue(cmd.Parameters,"@order",order);await using var reader=await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        List<Dictionary<string,string>> rows=[];
        while(await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // An order over 200 lines is rejected, not truncated.
            if(rows.Count==200)throw InvoiceFinalDraft.Invalid();
            // Keys are the column aliases, matched case-insensitively, and values are rendered as
            // in the settlement hash.
            rows.Add(Enumerable.Range(0,reader.FieldCount).ToDictionary(reader.GetName,i=>reader.IsDBNull(i)?"\0":Convert.ToString(reader.GetValue(i),CultureInfo.InvariantCulture)!,StringComparer.OrdinalIgnoreCase));
        }
        if(rows.Count==0)throw InvoiceFinalDraft.Invalid();
        // The fingerprint is upper-case hex SHA-256 over the JSON of all rows in id order.
        return(rows,Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows))));
    }
}
