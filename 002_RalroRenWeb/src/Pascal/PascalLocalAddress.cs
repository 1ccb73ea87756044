/*
 * Returns the local machine's IPv4 address as text and caches it per instance for 30 seconds under
 * a lock. Read calls an injectable lookup, which defaults to ReadNative. ReadNative starts
 * WinSock, gets the host name and resolves it. ReadEntry then copies the first IPv4 address out of
 * the native host entry. The clock is injectable too. Read rejects any lookup result that isn't an
 * IPv4 address with SocketException 11004.
 */
namespace RalroRen.Web.Pascal;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

internal sealed class PascalLocalAddress
{
    private readonly object _gate = new();
    private readonly TimeProvider _clock;
    private readonly Func<string> _lookup;
    private string? _cached;
    private long _readAt;

    internal static PascalLocalAddress Shared { get; } = new();

    /// <summary>
    /// The field order and types must match the native hostent layout, because PtrToStructure
    /// copies it byte for byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct HostEntry
    {
        internal IntPtr Name, Aliases;
        internal short AddressType, AddressLength;
        internal IntPtr Addresses;
    }

    public PascalLocalAddress(Func<string>? lookup = null, TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _lookup = lookup ?? ReadNative;
    }

    internal string Read()
    {
        lock (_gate)
        {
            var now = _clock.GetTimestamp();
            // The cache is reused only while it is set and younger than 30 seconds. If the lookup
            // throws, the old cache stays unchanged and the next call tries again.
            if (_cached != null && _clock.GetElapsedTime(_readAt, now) < TimeSpan.FromSeconds(30))
                return _cached;

            var host = _lookup();
            if (!IPAddress.TryParse(host, out var address) ||
                address.AddressFamily != AddressFamily.InterNetwork)
                throw new SocketException(11004);
            _cached = address.ToString();
            // The timestamp is taken after the lookup, so time spent resolving does not shorten
            // how long the cache stays valid.
            _readAt = _clock.GetTimestamp();
            return _cached;
        }
    }

    internal static string ReadNative()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("GetIPAddress wymaga lokalnego WinSock.");

        // This buffer receives the WinSock startup data and is freed in finally on every path.
        var buffer = Marshal.AllocHGlobal(512);
        var started = false;
        try
        {
            var result = WSAStartup(0x0101, buffer);
            if (result != 0) throw new SocketException(result);
            started = true;

            var name = new byte[256];
            if (gethostname(name, name.Length) != 0)
                throw new SocketException(WSAGetLastError());
            var entry = gethostbyname(name);
            if (entry == IntPtr.Zero) throw new SocketException(WSAGetLastError());
            return ReadEntry(entry);
        }
        finally
        {
            // WSACleanup runs only after a successful WSAStartup, so the two calls stay paired.
            if (started) WSACleanup();
            Marshal.FreeHGlobal(buffer);
        }
    }

    internal static string ReadEntry(IntPtr pointer)
    {
        if (pointer == IntPtr.Zero) throw new SocketException(11004);
        var entry = Marshal.PtrToStructure<HostEntry>(pointer);
        // Type 2 is AF_INET with 4-byte addresses. Addresses points to a list of address pointers,
        // and only the first one is read.
        if (entry.AddressType != 2 || entry.AddressLength != 4 || entry.Addresses == IntPtr.Zero)
            throw new SocketException(11004);
        var address = Marshal.ReadIntPtr(entry.Addresses);
        if (address == IntPtr.Zero) throw new SocketException(11004);
        var bytes = new byte[4];
        Marshal.Copy(address, bytes, 0, bytes.Length);
        return new IPAddress(bytes).ToString();
    }

    [DllImport("ws2_32.dll", ExactSpelling = true)]
    private static extern int WSAStartup(ushort version, IntPtr state);
    [DllImport("ws2_32.dll", ExactSpelling = true)]
    private static extern int WSACleanup();
    [DllImport("ws2_32.dll", ExactSpelling = true)]
    private static extern int WSAGetLastError();
    [DllImport("ws2_32.dll", ExactSpelling = true)]
    private static extern int gethostname([Out] byte[] name, int length);
    [DllImport("ws2_32.dll", ExactSpelling = true)]
    private static extern IntPtr gethostbyname([In] byte[] name);
}
