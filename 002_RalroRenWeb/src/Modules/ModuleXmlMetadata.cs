namespace RalroRen.Web.Modules;

/** XML metadata supplies native editor chrome and capability contracts, never a second executable role. */
public sealed record ModuleXmlOrigin(string Path);
/** Compiled admitted-view advertisement for callers that cannot see private route metadata. */
public sealed record ModuleXmlCompiledViewContract;
