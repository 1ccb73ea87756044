using System.Data.Common;
using System.Dynamic;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Diagnostics.Contracts;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Interface;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
}
