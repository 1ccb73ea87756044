/*
 * Holds an immutable snapshot of an embedded database's availability, readiness, host and port,
 * version and data location.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalroRen.Desktop;

internal sealed record EmbeddedDatabaseStatus(
    bool Available,
    bool Ready,
    string Host,
    int Port,
    string Version,
    string DataLocation)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an object initializer or a
    /// with-expression.
    /// </summary>
    public string? RecoveryPipe { get; init; }
}
