/*
 * Holds a discovery outcome: found printer or null, ports checked, timeout flag.
 */
using System.Net.NetworkInformation;
using RalroRen.Web.Database;

namespace RalroRen.Web.Devices;

internal sealed record FiscalDiscoveryResult(FiscalDetectedPrinter? Printer, int PortsChecked, bool TimedOut = false);
