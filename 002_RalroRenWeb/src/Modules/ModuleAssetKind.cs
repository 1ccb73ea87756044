/*
 * Byte-backed enum for module asset kinds; values start at 1, so 0 matches no named member.
 */
namespace RalroRen.Web.Modules;

public enum ModuleAssetKind : byte { Pascal = 1, Xml = 2 }
