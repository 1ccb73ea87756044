/*
 * Pairs a read-only list of SMS recipients with a MissingNumbers count.
 */
namespace RalroRen.Web.Forms;

public sealed record PickerSmsDraft(IReadOnlyList<string> Recipients, int MissingNumbers);
