using System.Text.Json.Serialization;
using RalroRen.Web.Forms;

namespace RalroRen.Web.Printing
{
    /// <summary>
    /// Model edycji układu adresu: układ w mm, próbka danych, nazwy pól, obrazy kodów kreskowych, rewizja i zakres sesji.
    /// </summary>
    public sealed record AddressPrintDesign(AddressPrintLayout Layout, IReadOnlyDictionary<string, string> Sample,
        IReadOnlyList<string> Fields, IReadOnlyDictionary<string, string> BarcodeImages, string Revision, FormSessionScope Scope);
    /// <summary>
    /// Unknown JSON properties are rejected rather than ignored, so a misspelled field in a saved
    /// layout fails deserialization instead of being silently dropped.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
    public sealed record AddressLayoutSaveRequest(string Kind, string Format, AddressPrintLayout Layout, string Revision, FormSessionScope Scope);
}
