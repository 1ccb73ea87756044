/*
 * Decides whether a list and query declaration pair matches the one attachment-delete shape
 * handled natively, and names the query attributes that belong to that shape.
 */
using System.Xml.Linq;

namespace RalroRen.Web.Forms;

/// <summary>Native lifecycle for the selection-wide attachment-delete declaration form.</summary>

internal static class SourceSelectionAttachmentDelete
{
    internal static bool Supported(XElement list, XElement query)
    {
        // Each checked attribute must match exactly and nospec2 must be empty. The delete button
        // must be allowed. The list must have id_rel and rel_type fields, bare or prefixed with
        // dk_attachments. If onadd or ondbl is present, it must carry its fixed value.
        return (string?)query.Attribute("table") == "dk_attachments"
            && (string?)query.Attribute("ondel") == "#attach_del"
            && (string?)query.Attribute("nospec1") == "#column#1#2"
            && string.IsNullOrEmpty((string?)query.Attribute("nospec2"))
            && SourceButtonPolicy.Allows(
                SourceButtonPolicy.Read(query, ["add", "edit", "del", "print"]), "delete")
            && new[] { "id_rel", "rel_type" }.All(name => list.Elements("field").Any(field =>
                (string?)field.Attribute("name") == "dk_attachments." + name
                || (string?)field.Attribute("name") == name))
            && query.Attributes()
                .Where(a => a.Name.LocalName is "onadd" or "ondbl")
                .All(a => a.Value == (a.Name.LocalName == "onadd" ? "#attach_add" : "#attach_dbl"));
    }

    /// <summary>
    /// Covers six attribute names, including uniquename, which Supported does not check.
    /// </summary>
    internal static bool Metadata(string name)
    {
        return name is "ondel" or "onadd" or "ondbl" or "nospec1" or "nospec2" or "uniquename";
    }
}
