/*
 * Declares the fixed table of host functions that Pascal scripts may call, mapping each name to a
 * PascalHostFunctionSignature. It also answers whether a call with a given number of arguments
 * fits that signature. The table is built once, when the type is first initialized, and then
 * frozen. Accepts is the lookup path, and names match without regard to letter case.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace RalroRen.Web.Pascal;

/// <summary>
/// The only state is the frozen table created by the property initializer, so every caller reads
/// the same instance.
/// </summary>
public static class PascalNativeIntrinsics
{
	/// <summary>
	/// The table is exposed as IReadOnlyDictionary, but the instance is a FrozenDictionary, so a
	/// cast to a writable interface still cannot change its entries. Dotted names such as
	/// exception.create and application.processmessages are single keys, so a lookup has to pass
	/// the whole dotted text. Every alias needs its own entry to be recognised: md5, getmd5 and
	/// ansimd5string are three separate keys, as are ifmeteorytdesktop and ifmeteorytdekstop.
	/// </summary>
	public static IReadOnlyDictionary<string, PascalHostFunctionSignature> Functions
	{
		// The initializer uses indexer assignments and a case-insensitive comparer. So a name
		// written twice, in any letter case, would silently keep only the last signature instead
		// of failing. The comparer is passed again to ToFrozenDictionary because without it the
		// frozen copy would use the default comparer, and lookups such as "StrToInt" would stop
		// matching. The literal 2147483647 equals int.MaxValue, so no int count can be larger than
		// it.
		get;
	} = new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
	{
		["chartoint"] = new PascalHostFunctionSignature("integer", 2, 2, true),
		["posex"] = new PascalHostFunctionSignature("integer", 3, 3, true),
		["str_replace"] = new PascalHostFunctionSignature("string", 3, 3, true),
		["capitalize"] = new PascalHostFunctionSignature("string", 1, 2147483647, true),
		["iif"] = new PascalHostFunctionSignature("string", 3, 3, true),
		["hextotcolor"] = new PascalHostFunctionSignature("integer", 1, 2147483647, true),
		["tcolortohex"] = new PascalHostFunctionSignature("string", 1, 2147483647, true),
		["dectotime"] = new PascalHostFunctionSignature("string", 1, 2147483647, true),
		["timetodec"] = new PascalHostFunctionSignature("string", 1, 1, true),
		["isidle"] = new PascalHostFunctionSignature("boolean", 0, 2147483647, true),
		["imalive"] = new PascalHostFunctionSignature("void", 1, 1, true),
		["getsha"] = new PascalHostFunctionSignature("string", 1, 2147483647, true),
		["savetofile"] = new PascalHostFunctionSignature("boolean", 1, 1, true),
		["urlencode"] = new PascalHostFunctionSignature("string", 1, 1, true),
		["urldecode"] = new PascalHostFunctionSignature("string", 1, 1, true),
		["exception.create"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["integer"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["meteorytdesktop"] = new PascalHostFunctionSignature("variant", 0, 0, true),
		["ifmeteorytdesktop"] = new PascalHostFunctionSignature("variant", 0, 0, true),
		["ifmeteorytdekstop"] = new PascalHostFunctionSignature("variant", 0, 0, true),
		["activeform"] = new PascalHostFunctionSignature("variant", 0, 0, true),
		["callfunction"] = new PascalHostFunctionSignature("string", 1, 2147483647, true),
		["clearhtml"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["extractstrings"] = new PascalHostFunctionSignature("variant", 4, 4, true),
		["showmessage"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["trimplchars"] = new PascalHostFunctionSignature("variant", 1, 2147483647, true),
		["regexmatches"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["regexismatch"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["stringsimilarity"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["kwotaslownie"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["kwotaslowniewaluta"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["gettickcount"] = new PascalHostFunctionSignature("variant", 0, 2147483647, true),
		["wait"] = new PascalHostFunctionSignature("void", 1, 1, true),
		["application.processmessages"] = new PascalHostFunctionSignature("void", 0, 0, true),
		["base64encode"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["base64decode"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["md5"] = new PascalHostFunctionSignature("variant", 1, 2147483647, true),
		["getmd5"] = new PascalHostFunctionSignature("variant", 1, 2147483647, true),
		["ansimd5string"] = new PascalHostFunctionSignature("variant", 1, 2147483647, true),
		["getvariable"] = new PascalHostFunctionSignature("variant", 1, 2147483647, true),
		["getvalue"] = new PascalHostFunctionSignature("variant", 1, 3, true),
		["setvalue"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["createbutton"] = new PascalHostFunctionSignature("variant", 3, 3, true),
		["toast"] = new PascalHostFunctionSignature("variant", 1, 2147483647, true),
		["sme"] = new PascalHostFunctionSignature("variant", 1, 2147483647, true),
		["length"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["copy"] = new PascalHostFunctionSignature("string", 3, 3, true),
		["setlength"] = new PascalHostFunctionSignature("void", 2, 2, true),
		["strlen"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["trim"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["quotedstr"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["lowercase"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["uppercase"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["upcase"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["inttostr"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["floattostr"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["floor"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["ceil"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["round"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["trunc"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["chr"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["ord"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["strtointdef"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["strtoint"] = new PascalHostFunctionSignature("integer", 1, 1, true),
		["strtofloatdef"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["pos"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["lastdelimiter"] = new PascalHostFunctionSignature("integer", 2, 2, true),
		["sr"] = new PascalHostFunctionSignature("variant", 3, 3, true),
		["getformid"] = new PascalHostFunctionSignature("variant", 0, 0, true),
		["getformidname"] = new PascalHostFunctionSignature("variant", 0, 0, true),
		["loginuserid"] = new PascalHostFunctionSignature("variant", 0, 0, true),
		["loginuseroddzial"] = new PascalHostFunctionSignature("variant", 0, 0, true),
		["getnow"] = new PascalHostFunctionSignature("variant", 0, 1, true),
		["getdate"] = new PascalHostFunctionSignature("variant", 0, 1, true),
		["strtod"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["strtodt"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["fstrtodt"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["yearof"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["monthof"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["dayof"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["dayoftheweek"] = new PascalHostFunctionSignature("integer", 1, 1, true),
		["dayofweek"] = new PascalHostFunctionSignature("integer", 1, 1, true),
		["daysinmonth"] = new PascalHostFunctionSignature("integer", 1, 1, true),
		["decodedate"] = new PascalHostFunctionSignature("void", 4, 4, true),
		["decodetime"] = new PascalHostFunctionSignature("void", 5, 5, true),
		["strtoddef"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["strtodtdef"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["incd"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["incmonth"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["daysbetween"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["minutesbetween"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["millisecondsbetween"] = new PascalHostFunctionSignature("variant", 2, 2, true),
		["secondsbetween"] = new PascalHostFunctionSignature("integer", 2, 2, true),
		["yearsbetween"] = new PascalHostFunctionSignature("integer", 2, 2, true),
		["startoftheweek"] = new PascalHostFunctionSignature("TDateTime", 1, 1, true),
		["weekof"] = new PascalHostFunctionSignature("integer", 1, 1, true),
		["datetostr"] = new PascalHostFunctionSignature("variant", 1, 1, true),
		["getguid"] = new PascalHostFunctionSignature("variant", 0, 0, true),
		["extractfiledir"] = new PascalHostFunctionSignature("string", 1, 1, true),
		["extractfilepath"] = new PascalHostFunctionSignature("string", 1, 1, true),
		["getcomputername"] = new PascalHostFunctionSignature("string", 0, 0, true),
		["gethostname"] = new PascalHostFunctionSignature("string", 0, 0, true),
		["getipaddress"] = new PascalHostFunctionSignature("string", 0, 0, true),
		["encodedate"] = new PascalHostFunctionSignature("variant", 3, 3, true),
		["encodedatetime"] = new PascalHostFunctionSignature("variant", 7, 7, true),
		["datetimetounix"] = new PascalHostFunctionSignature("variant", 1, 2, true),
		["unixtodatetime"] = new PascalHostFunctionSignature("variant", 1, 2, true)
	}.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Returns true only when name is a known key and count lies between the signature's
	/// MinimumArguments and MaximumArguments, both ends included. An unknown name returns false
	/// instead of throwing. A false result therefore does not tell an unknown function from a wrong
	/// argument count; Functions.TryGetValue makes that distinction.
	/// </summary>
	internal static bool Accepts(string name, int count)
	{
		PascalHostFunctionSignature value;
		// Because && short-circuits, the bounds are read only after a successful lookup. As an
		// illustration, an entry with MinimumArguments 1 and MaximumArguments 3 would accept
		// counts 1, 2 and 3 and reject 0 and 4.
		return Functions.TryGetValue(name, out value) && count >= value.MinimumArguments && count <= value.MaximumArguments;
	}
}
