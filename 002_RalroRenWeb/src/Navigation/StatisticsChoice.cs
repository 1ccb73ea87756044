using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Navigation;

/// <summary>Read-only, collection model for native menu-to-form statistics.</summary>
public sealed record StatisticsChoice(string Value, string Caption);
