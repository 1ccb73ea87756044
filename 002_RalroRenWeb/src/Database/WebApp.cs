/*
 * Immutable records hold cart, workspace and message request and snapshot data; line and snapshot
 * records carry a Version string alongside their contents.
 */
namespace RalroRen.Web.Database;

using System.Collections.Generic;
using System.Text.Json.Serialization;

// cart
public sealed record CartProduct(long Id, string Name, string Symbol, string Barcode, string Unit, decimal Gross, string Vat);
public sealed record CartLine(long Id, string Version, Dictionary<string, string> Values);
public sealed record CartSnapshot(string Version, IReadOnlyList<CartLine> Lines, decimal Total);
/// <summary>
/// Quantity falls back to 1 when a caller or JSON payload omits it.
/// </summary>
public sealed record CartAddRequest(string Scope, long Product, decimal Quantity = 1m);
/// <summary>
/// Version identifies which line to edit.
/// </summary>
public sealed record CartEditRequest(string Scope, string Version, decimal Quantity);
public sealed record CartCheckoutRequest(string Scope, string Version);

// workspace
public sealed record WorkspaceAction(string Scope);

// messages
public sealed record MessageSendRequest(string Scope, [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] long Recipient, string Title, string Text);
