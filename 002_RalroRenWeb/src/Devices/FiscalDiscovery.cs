/*
 * Records for printer discovery: a request whose omitted fields fall back to empty strings and
 * zero, and the detected printer with its identity.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Web.Devices;

internal sealed record FiscalPrinterIdentity(string Device, string Driver);

// Strict: an unknown key is rejected rather than ignored.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record FiscalDiscoveryRequest(string Protocol = "", string Endpoint = "", int ScalePort = 0);

internal sealed record FiscalDetectedPrinter(string Protocol, string Endpoint, FiscalPrinterIdentity Identity);
