/*
 * Immutable state for a progress indicator: visibility, range, position and display text.
 */
namespace RalroRen.Web.Modules;

/// <summary>
/// Only Visible is required; defaults give a 0–100 range at position 50.
/// </summary>
public sealed record ModuleLifecycleProgress(
    bool Visible,
    int Minimum = 0,
    int Maximum = 100,
    int Position = 50,
    string Title = "Proszę czekać...",
    string Info = "",
    string Kind = "progress");
