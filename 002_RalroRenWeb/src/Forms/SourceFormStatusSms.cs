/*
 * Detects the SMS button on the reservation form and turns it into a call to a fixed Pascal
 * helper. Matches requires the form key, an "xml-button" named btnsms2 without the "$record-menu"
 * attribute, the hook name in any casing, and one of the listed modules. Prepare builds the
 * lifecycle event only when the script declares that helper in the expected shape, and returns
 * null otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

internal static class SourceFormStatusSms
{
    internal const string Helper = "fwyslijSMSprzycisk";

    internal static bool Matches(XmlForm form, LegacyFormLayoutAction? button, string hook) =>
        form.Key == "dk_rezer_poj:default" && button is { Kind: "xml-button" } && button.Name == "btnsms2"
        && !button.Attributes.ContainsKey("$record-menu")
        && hook.Equals("fwyslijSMSbtn", StringComparison.OrdinalIgnoreCase) &&
        form.Module is "01_rejestr_pojazdow" or "01_rejestr_pojazdow_cz" or "01_rejestr_pojazdow_portal"
            or "01_rejestr_pojazdow_apk" or "01_rejestr_pojazdow_apk_preview"
            or "01_rejestr_pojazdow_apk_user" or "01_rejestr_pojazdow_portal_apk_preview";

    internal static FormLifecycleEvent? Prepare(PascalPreparedScript? script, string symbol)
    {
        // The helper must be declared in unit function_sms with exactly five parameters, each
        // passed by value and each of type string, because the event below always passes five
        // strings.
        if (script is null || !script.Analysis.IsSupported
            || !script.HookSignatures.TryGetValue(Helper, out var signature)
            || !signature.UnitName.Equals("function_sms", StringComparison.OrdinalIgnoreCase) || signature.ArgumentCount != 5
            || signature.Parameters.Any(parameter => parameter.ByReference
                || !parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase))) return null;
        // The arguments are positional: a table name, a field name, an empty string, the caller's
        // symbol and another empty string. StatusSms marks the event for special handling.
        return new FormLifecycleEvent([new FormPreparedScript(signature.UnitName, script)], [Helper],
            ["dk_rezer_poj", "a_komorka", "", symbol, ""]) { StatusSms = true };
    }
}
