/*
 * Selects what a schema rebuild covers: everything, only tables or only views.
 */
namespace RalroRen.Web.Schema;

internal enum SchemaRebuildMode { All, Tables, Views }
