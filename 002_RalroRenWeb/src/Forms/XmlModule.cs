/*
 * Records pairing a module name or option value with its caption.
 */
using System.Text.Json;
using RalroRen.Web.Database;
using MySqlConnector;

namespace RalroRen.Web.Forms;

public sealed record XmlModule(string Name, string Caption);

public sealed record FormOption(string Value, string Caption);
