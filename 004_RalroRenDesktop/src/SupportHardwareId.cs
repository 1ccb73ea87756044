/*
 * Produces a machine identifier by reading baseboard, operating system and BIOS properties through
 * WMI, concatenating them and hashing the text. ReadAsync runs the slow COM query on the thread
 * pool and caches the task, so later callers share one result, and a faulted read is retried on
 * the next call. The text is encoded in the system ANSI code page, hex encoded, then SHA-1 hashed
 * into lowercase hex. COM objects are released in finally blocks as the enumeration proceeds.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RalroRen.Desktop;

internal static class SupportHardwareId {
  internal static Task<string> ReadAsync(CancellationToken ct) {
    lock (Gate) {
      // A cancelled or timed-out wait does not fault the cached task, so the same read keeps
      // running and is reused.
      if (_read is not { } read || read.IsFaulted)
        _read = Task.Run(Read);
      // Each caller waits at most 10 seconds, with its own token.
      return _read.WaitAsync(TimeSpan.FromSeconds(10), ct);
    }
  }

  [DllImport("kernel32")]
  private static extern uint GetACP();

  internal static string HashBuffer(string buffer, int codePage) {
    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    // Bytes of the text become hex, and that hex string is hashed as UTF-16. Example: text "A" in
    // code page 1252 gives "41", whose UTF-16 bytes 34 00 31 00 hash to 40 hex digits.
    var chars = Convert.ToHexString(Encoding.GetEncoding(codePage).GetBytes(buffer));
    return Convert.ToHexString(SHA1.HashData(Encoding.Unicode.GetBytes(chars))).ToLowerInvariant();
  }

  /// <summary>
  /// Nulls become empty, arrays become bracketed pipe-separated lists formatted recursively, and
  /// other values use the invariant culture so the text does not depend on locale.
  /// </summary>
  internal static string Value(object? value) => value switch {
    null or DBNull => "",
    Array values => "[" + string.Join("|", values.Cast<object?>().Select(Value)) + "]",
    _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
  };

  private static string Read() {
    dynamic? locator = null, services = null;
    try {
      // Passing true makes a missing ProgID throw instead of returning null.
      locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true)!);
      services = locator!.ConnectServer("localhost", @"root\cimv2", "", "");
      var buffer = new StringBuilder();
      // Table and column order fixes the order of concatenation, so changing it changes every
      // resulting id.
      foreach (var (table, columns) in new[] {
        ("Win32_BaseBoard", new[] { "SerialNumber", "Manufacturer", "Product", "Model" }),
        ("Win32_OperatingSystem",
         new[] {
           "BuildNumber", "BuildType", "Manufacturer", "Name", "SerialNumber", "Version"
         }),
        ("Win32_BIOS",
         new[] {
           "BIOSVersion", "BuildNumber", "Description", "Manufacturer", "Name", "SerialNumber",
           "Version"
         })
      }) {
        dynamic? results = null;
        try {
          results = services!.ExecQuery("SELECT * FROM " + table, "WQL", 0);
          foreach (dynamic result in results!)
            try {
              foreach (var column in columns) {
                dynamic? property = null;
                try {
                  property = result!.Properties_.Item(column);
                  // Values are appended with no separators between them.
                  buffer.Append(Value(property!.Value));
                } finally {
                  if (property != null && Marshal.IsComObject(property))
                    Marshal.FinalReleaseComObject(property);
                }
              }
            } finally {
              if (Marshal.IsComObject(result))
                Marshal.FinalReleaseComObject(result);
            }
        } finally {
          if (results != null && Marshal.IsComObject(results))
            Marshal.FinalReleaseComObject(results);
        }
      }
      // checked turns an out-of-range code page into an OverflowException instead of a wrapped
      // value.
      return HashBuffer(buffer.ToString(), checked((int)GetACP()));
    } finally {
      if (services != null && Marshal.IsComObject(services))
        Marshal.FinalReleaseComObject(services);
      if (locator != null && Marshal.IsComObject(locator))
        Marshal.FinalReleaseComObject(locator);
    }
  }

  private static readonly object Gate = new();
  private static Task<string>? _read;
}
