/*
 * Describes one column for migrations: its type, primary-key position, key and auto-increment
 * flags, and nullability.
 */
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Programs;
namespace RalroRen.Web.Database;
internal sealed record MigrationColumn(string Name,string Type,int PrimaryOrder,bool ExplicitKey,bool AutoIncrement,bool Nullable);
