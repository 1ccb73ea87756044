/*
 * Lets an exception carry a source error code, plus a Pascal location and function name that can
 * be set.
 */
using System.Diagnostics.CodeAnalysis;

namespace RalroRen.Web.Pascal;

public interface IPascalSourceException
{
    string? SourceErrorCode { get; }
    PascalDiagnostic? PascalLocation { get; set; }
    string? PascalFunction { get; set; }
}
