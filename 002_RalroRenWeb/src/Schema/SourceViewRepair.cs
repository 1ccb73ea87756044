/*
 * Record bundling a folder with its loaded view source and plan.
 */
namespace RalroRen.Web.Schema;

internal sealed record SourceViewRepair(string Folder, LoadedModuleViewSource Source, ModuleViewPlan Plan);
