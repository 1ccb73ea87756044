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
    /// Operand of a navigation rule; Field and Literal are required, while Constant and NullDefault
    /// may be left null.
    /// </summary>
    public sealed record NavigationRuleOperand(
        string Field,
        string Literal,
        string? Constant = null,
        string? NullDefault = null);
}
