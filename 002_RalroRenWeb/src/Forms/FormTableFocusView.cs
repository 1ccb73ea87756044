/*
 * Positional record that carries a source identity, the page of the first cell and the list of
 * selected ids.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Forms;

public sealed record FormTableFocusView(string SourceIdentity, string FirstCellPage, IReadOnlyList<string> SelectedIds);
