/*
 * Intercepts two host calls from the showie routine of the call_center unit, or of the
 * kampanie_call unit in campaign mode, so the web host can open a Call Center scenario editor,
 * scenario run or campaign run. A first ExecuteJS("onCreate", "") arms the instance, and the next
 * matching ShowEmbedIE is checked against the current record and mode. On success a fresh random
 * value is stored under both the mode's effect key and its paired key in host values. Applies and
 * CampaignApplies select the forms this handles, and Capabilities adds an ExecuteJS signature to a
 * capability snapshot.
 */
using System.Collections.Frozen;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

internal sealed class SourceCallCenterEditor(PascalExecutionContext context, bool runScenario = false, bool runCampaign = false)
{
    internal const string Effect = "ui:CallCenterScenarioEditor";
    internal const string Ticket = "call-center:ScenarioEditorTicket";
    internal const string RunEffect = "ui:CallCenterScenarioRun";
    internal const string RunTicket = "call-center:ScenarioRunTicket";
    internal const string CampaignEffect = "ui:CallCenterCampaignRun";
    internal const string CampaignTicket = "call-center:CampaignRunTicket";
    internal const string CampaignScenario = "call-center:CampaignScenarioId";
    internal const string CampaignConversation = "call-center:CampaignConversation";
    internal const string Button = "button_glowna1";
    internal const string Hook = "edytor";
    internal const string RunButton = "button_glowna2";
    internal const string RunHook = "uruchom";
    const string Script = "06_call_center\\call_center_scripts.pas";
    /// <summary>
    /// Holds the armed state between the ExecuteJS call and the following ShowEmbedIE call on this
    /// instance.
    /// </summary>
    bool opening;
    internal static bool Applies(XmlForm form) => form.Module == "06_call_center" && form.Table == "dk_scenariusze" && form.Variant == "default";
    internal static bool CampaignApplies(XmlForm form) => form.Module == "06_call_center" && form.Table == "dk_kampanie" && form.Variant == "call_center";
    internal static PascalHostCapabilities Capabilities(PascalHostCapabilities original) =>
        original.Snapshot(new Dictionary<string,PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase) {
            ["ExecuteJS"]=new("string",2,2,true) });
    internal bool TryInvoke(string name, IReadOnlyList<object?> args)
    {
        var site = context.ActiveHostCallSite;
        // Returning false leaves calls from any other unit or routine unhandled here.
        if (site is null || (!site.UnitName.Equals(runCampaign ? "kampanie_call" : "call_center", StringComparison.OrdinalIgnoreCase) ||
            !site.Routine.Equals("showie", StringComparison.OrdinalIgnoreCase))) return false;
        // Only the first onCreate call while unarmed is absorbed; a repeat while armed falls
        // through and returns false below.
        if (name.Equals("ExecuteJS", StringComparison.OrdinalIgnoreCase) && args is [string edit,""] && edit == "onCreate" && !opening)
        {
            opening = true; return true;
        }
        if (!name.Equals("ShowEmbedIE", StringComparison.OrdinalIgnoreCase) || !opening ||
            args.Count != 5 || !PascalEvaluator.Text(args[4]).Replace('/', '\\').Equals(Script, StringComparison.OrdinalIgnoreCase)) return false;
        if (!SourceListRow.ValidPhysical(context.RecordId))
            throw new ApiException(409, "scenario_editor_unsaved", "Zapisz scenariusz przed otwarciem edytora kroków.");
        var command = PascalEvaluator.Text(args[0]);
        // Editor mode sends edit=1 and id_kamp=0 with the record as the scenario. Scenario run
        // sends edit=0 likewise. Campaign run sends edit=0, the record as id_kamp, and the
        // scenario from the id_scenariusz field.
        var editMode = runScenario || runCampaign ? "0" : "1";
        var campaignId = runCampaign ? context.RecordId : "0";
        var scenarioId = runCampaign ? context.Values.GetValueOrDefault("id_scenariusz", "") : context.RecordId;
        if (!SourceListRow.ValidPhysical(scenarioId))
            throw new ApiException(422, "campaign_scenario_required", "Wybierz zatwierdzony scenariusz rozmowy.");
        // For example, the editor on record 17 must end with edit 1, id_kamp 0 and id 17 in these
        // hidden divs, followed by the closing body and html tags.
        if (!command.EndsWith("<div style=\"display: none;\" id=\"edit\">" + editMode +
            "</div> <div style=\"display: none;\" id=\"idr\">0</div> <div style=\"display: none;\" id=\"idp\"></div> <div style=\"display: none;\" id=\"id_kamp\">" +
            campaignId + "</div> <div style=\"display: none;\" id=\"id\">" + scenarioId + "</div> </body></html>", StringComparison.Ordinal))
            throw new ApiException(422, "scenario_editor_source", "Wywołanie Call Center nie odpowiada bieżącemu scenariuszowi i trybowi okna.");
        // Disarming happens only on success; a thrown check leaves the instance armed.
        opening = false;
        var effect = runCampaign ? CampaignEffect : runScenario ? RunEffect : Effect;
        var ticketName = runCampaign ? CampaignTicket : runScenario ? RunTicket : Ticket;
        context.HostValues[effect] = context.HostValues[ticketName] = Guid.NewGuid().ToString("N");
        if (runCampaign)
        {
            context.HostValues[CampaignScenario] = scenarioId;
            // Starting a campaign run clears any conversation value left from an earlier run.
            context.HostValues.Remove(CampaignConversation);
        }
        return true;
    }
}
