/*
 * Holds the single scope value sent with a reference currency import request.
 */
namespace RalroRen.Web.Tools;

public sealed record ReferenceCurrencyImportRequest(string Scope);
