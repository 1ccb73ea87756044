/*
 * Records for source positions, grouped lists of them, and a map from files to point arrays with a
 * shape label.
 */
using System.Text.Json;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Modules;

public sealed record XmlSourcePoint(string File, int Line, int Column);
internal sealed record XmlSourceOrigins(IReadOnlyList<XmlSourcePoint> Points);
internal sealed record XmlSourceMap(string[] Files, int[][] Points, string Shape);
