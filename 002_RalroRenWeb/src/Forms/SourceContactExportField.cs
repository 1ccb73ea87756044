using System.Net.Mail;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Pole eksportu kontaktów: nazwa, etykieta, rodzaj i wartość domyślna.</summary>
public sealed record SourceContactExportField(string Name, string Caption, string Kind, string DefaultValue);
