/*
 * Carries a discovered folder, registry, profile count and warnings.
 */
using System.Collections.Generic;

namespace RalroRen.Web.Database;

public sealed record LegacyProfileDiscovery(string Folder,string Registry,int ProfileCount,IReadOnlyList<string> Warnings);
