/*
 * Decides whether a type name is a host alias for integer or longint that no host function or
 * visible routine shadows.
 */
namespace RalroRen.Web.Pascal;

internal static class PascalScalarCasts {
    internal static bool IntegerAlias(PascalHostCapabilities capabilities, ParsedProgram program, Routine scope, string name) {
        if (capabilities == null)
            return false;
        var canonical = capabilities.CanonicalType(name);
        // A name that is itself canonical, such as "Integer", returns false.
        return !name.Equals(canonical, StringComparison.OrdinalIgnoreCase) &&
               canonical.ToLowerInvariant() is "integer" or "longint" &&
               capabilities.Function(name) == null &&
               program.Graph.Routine(scope.Unit, name, out _, capabilities.UseNativeRoutineLookup) == null;
    }
}
