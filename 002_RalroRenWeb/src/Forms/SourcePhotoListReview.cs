/*
 * Holds the inputs of a photo-list review and decides whether a later review reads the same
 * source. SameSource checks a subset of fields and ignores Owner, Submitted, Values and Owned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Forms;

internal sealed record SourcePhotoListReview(
    NavigationItem List,
    string Action,
    FormSessionScope ListScope,
    XmlForm Form,
    string Media,
    string Owner,
    SourcePhotoCollector.Options Source,
    IReadOnlyDictionary<string, string> Submitted,
    IReadOnlyDictionary<string, string> Values,
    string FormHash,
    IReadOnlyDictionary<string, string> Owned)
{
    /// <summary>
    /// Optional window set by initializer; SameSource compares it with ==, so two nulls match.
    /// </summary>
    internal SourceThreadListWindow? Window { get; init; }

    internal bool SameSource(SourcePhotoListReview current)
    {
        // Equal counts plus each key here matching in current means equal maps, e.g. {a:1} vs
        // {a:1}; Plan is compared by its serialized JSON.
        return ListScope == current.ListScope &&
            Window == current.Window &&
            NavigationCatalog.SameSource(List, current.List) &&
            Action == current.Action &&
            Form.Module == current.Form.Module &&
            Form.Key == current.Form.Key &&
            Media == current.Media &&
            FormHash == current.FormHash &&
            Source.Sources.Count == current.Source.Sources.Count &&
            Source.Sources.All(pair =>
                current.Source.Sources.GetValueOrDefault(pair.Key) == pair.Value) &&
            JsonSerializer.Serialize(Source.Plan) ==
                JsonSerializer.Serialize(current.Source.Plan);
    }
}
