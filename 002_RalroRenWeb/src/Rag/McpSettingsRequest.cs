/*
 * Immutable record pairing a scope with enable and token-rotation flags.
 */
namespace RalroRen.Web.Rag;

/// <summary>
/// RotateToken defaults to false when callers omit it.
/// </summary>
public sealed record McpSettingsRequest(
    RagScope Scope,
    bool Enabled,
    bool RotateToken = false);
