/*
 * Decides whether a literal expression may be treated as a native literal source reference, given
 * the host capabilities and a declared type.
 */
namespace RalroRen.Web.Pascal;


internal static class PascalNativeReferences
{
	internal static bool Literal(PascalHostCapabilities? capabilities, string type, Expression expression)
	{
		// A null capabilities object, or a false flag, makes the result false without looking at
		// the expression.
		bool flag = capabilities?.UseNativeLiteralSourceReferences ?? false;
		if (flag)
		{
			Literal? literal = expression as Literal;
			flag = false;
			if (literal != null)
			{
				object value = literal.Value;
				// Only string, decimal and bool literal values qualify; any other value, including
				// null, leaves the flag false.
				flag = value is string || value is decimal || value is bool;
			}
		}
		bool result;
		if (flag)
		{
			// The null-forgiving operator holds because flag can only be true when capabilities
			// was non-null. The canonical type is lower-cased, so the case labels must stay
			// lower-case.
			switch (capabilities!.CanonicalType(type).ToLowerInvariant())
			{
			case "string":
			case "single":
			case "double":
			case "ansistring":
			case "widestring":
			case "char":
			case "byte":
			case "word":
			case "real":
			case "variant":
			case "integer":
			case "longint":
			case "boolean":
			case "int64":
			case "cardinal":
			case "extended":
			case "currency":
				result = true;
				break;
			default:
				result = false;
				break;
			}
		}
		else
		{
			result = false;
		}
		return result;
	}
}
