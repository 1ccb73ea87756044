/*
 * Gives the label layout. Omitted JSON members take these defaults, and unknown members are
 * rejected.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Forms;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ChildLabelOptions(int Width = 68, int Height = 38, int Columns = 1, int Skip = 0);
