using System.Data.Common;
using System.Runtime.CompilerServices;

namespace RalroRen.Web.Database;

/// <summary>
/// Session-scoped copy of dk_variables shared by the scripts of one connection. Values changed by
/// a transaction are seen only by that transaction until the next read from another one, which
/// reads the table again, so a rolled-back change never reaches other readers.
/// </summary>
internal sealed class SourceVariableCache(object owner)
{
    /// <summary>Weak keys let a cache disappear together with its ConnectionInfo.</summary>
    private static readonly ConditionalWeakTable<ConnectionInfo, SourceVariableCache> Connections = new();
    private readonly object _gate = new();
    private Dictionary<string, string>? _values;
    private DbTransaction? _changedIn;

    /// <summary>The session that owns the cache.</summary>
    internal object Owner { get; } = owner;

    /// <summary>Moves each time the cached values are replaced.</summary>
    internal long Epoch { get; private set; }

    internal static void Bind(ConnectionInfo info, SourceVariableCache? cache)
    {
        if (cache is not null) Connections.AddOrUpdate(info, cache);
    }

    /// <summary>The cache is offered only inside a transaction of a bound connection.</summary>
    internal static bool TryGet(ConnectionInfo info, DbTransaction? transaction, out SourceVariableCache cache)
    {
        cache = null!;
        return transaction is not null && Connections.TryGetValue(info, out cache!);
    }

    /// <summary>
    /// Returns the cached variables, reading them with load when nothing is cached, when asked to
    /// refresh, or when another transaction changed them. A new read gives a new dictionary.
    /// </summary>
    internal Dictionary<string, string> Read(DbTransaction transaction, Func<Dictionary<string, string>> load, bool refreshCurrent)
    {
        lock (_gate)
        {
            if (_values is null || refreshCurrent || _changedIn is not null && !ReferenceEquals(_changedIn, transaction))
            {
                _values = new Dictionary<string, string>(load(), StringComparer.OrdinalIgnoreCase);
                _changedIn = null;
                Epoch++;
            }
            return _values;
        }
    }

    /// <summary>Stores a value written by the transaction; readers see it as a new dictionary.</summary>
    internal void Set(DbTransaction transaction, Func<Dictionary<string, string>> load, string name, string value)
    {
        lock (_gate)
        {
            var current = Read(transaction, load, false);
            _values = new Dictionary<string, string>(current, StringComparer.OrdinalIgnoreCase) { [name] = value };
            _changedIn = transaction;
            Epoch++;
        }
    }

    /// <summary>dk_variables was written through a form: the next read takes the table again.</summary>
    internal void InvalidateAfterCommit(DbTransaction transaction)
    {
        lock (_gate)
        {
            _values = null;
            _changedIn = null;
            Epoch++;
        }
    }
}
