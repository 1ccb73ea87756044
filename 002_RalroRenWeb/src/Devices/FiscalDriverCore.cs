/*
 * Defines the JSON request and job records for fiscal printer operations, and maps a protocol name
 * to a new driver instance.
 */
using System.Net.Sockets;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;

namespace RalroRen.Web.Devices;

/// <summary>
/// Deserialization fails on any unknown JSON property or when Settings is missing.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FiscalConnectionRequest([property: JsonRequired] DevicePreferenceValue Settings, bool ConfirmElzabIdle = false);
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FiscalTestRequest(Guid JobId, [property: JsonRequired] DevicePreferenceValue Settings, decimal VatRate = 23m, bool ConfirmElzabIdle = false);
public sealed record FiscalJob(Guid Id, string State, string Protocol, string Endpoint, DateTimeOffset StartedAt, string? ReceiptNumber = null);
public sealed record FiscalDrawerRequest(Guid Id, DevicePreferenceValue Settings, bool ConfirmElzabIdle = false);

public sealed class FiscalDriverFactory : IFiscalDriverFactory
{
    /// <summary>
    /// The path is built from the application base directory, so the DLL must sit under
    /// drivers/fiscal/elzab/x64 there.
    /// </summary>
    public static string ElzabPath => Path.Combine(AppContext.BaseDirectory, "drivers", "fiscal", "elzab", "x64", "elzabdr.dll");
    /// <summary>
    /// Matching is exact and case-sensitive; any other value, null included, throws an ApiException
    /// with status 400.
    /// </summary>
    public IFiscalDriver Create(string protocol) => protocol switch
    {
        "elzab" => new ElzabFiscalDriver(ElzabPath),
        "posnet" => new PosnetFiscalDriver(null),
        "thermal" => new ThermalFiscalDriver(),
        "novitus-xml" => new NovitusXmlFiscalDriver(),
        _ => throw new ApiException(400, "fiscal_protocol", "Ten protokół drukarki nie jest jeszcze obsługiwany.", null)
    };
}
