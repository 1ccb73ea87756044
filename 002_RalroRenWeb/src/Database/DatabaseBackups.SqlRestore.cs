/*
 * Describes one restore object by its name, kind and engine.
 */
using System.Data.Common;
using System.Text.Json;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseBackups
{
    private sealed record RestoreObject(string Name, string Kind, string Engine);
}
