/*
 * Declares two immutable records for setup data, a named setup value and an invoice preparation
 * result, compared by value.
 */
using System.Data.Common;
using RalroRen.Web.Forms;
using MySqlConnector;

namespace RalroRen.Web.Database;

public sealed record SetupSourceVariable(
    string Name,
    string Value,
    string Description,
    string Module);

/// <summary>
/// Pairs each form key with its record id, plus a Created flag.
/// </summary>
public sealed record InvoiceSetupPreparationResult(
    string Database,
    string CompanyFormKey,
    string CompanyRecordId,
    string CeidgFormKey,
    string CeidgRecordId,
    bool Created);
