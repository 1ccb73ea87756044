/*
 * Declares RAG request interfaces, where a case request adds an attachment target to its scope.
 * Also holds constants for the case source's tables, module prefix and caption.
 */
using RalroRen.Web.Attachments;

namespace RalroRen.Web.Rag;

public interface IRagScopedRequest
{
    RagScope Scope { get; }
}

public interface IRagCaseRequest : IRagScopedRequest
{
    AttachmentTarget Target { get; }
}

internal static class RagSourceContract
{
    internal const string OwnerTable = "dk_sprawy";
    internal const string AttachmentTable = "dk_attachments";
    internal const string ModulePrefix = "02_sprawy";
    internal const string Caption = "Sprawy";
}
