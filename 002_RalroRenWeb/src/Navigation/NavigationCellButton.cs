/*
 * Immutable value record pairing a button key and caption with a support flag and optional reason.
 */
using System.ComponentModel.DataAnnotations;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

public sealed record NavigationCellButton(string Key, string Caption, bool Supported, string? UnsupportedReason);
