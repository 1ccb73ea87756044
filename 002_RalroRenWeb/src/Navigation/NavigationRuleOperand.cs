using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using ExcelDataReader;

namespace RalroRen.Web.Navigation
{
    /// <summary>
    /// Operand of a navigation rule: a field, a literal or a special value (now_date,
    /// now_datetime); NullDefault is what a NULL field compares as.
    /// </summary>
    public sealed record NavigationRuleOperand(
        string? Field = null,
        string? Literal = null,
        string? Special = null,
        string? NullDefault = null);
}
