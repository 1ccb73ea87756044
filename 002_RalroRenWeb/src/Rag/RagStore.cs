/*
 * Declares two positional records with value equality: a scope made of a connection, a user and a
 * login time, and a module with its form key and caption.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;
using MailKit.Net.Smtp;
using MailKit.Security;
using RalroRen.Web.Database;
using MimeKit;
namespace RalroRen.Web.Rag;
public sealed record RagScope(string ConnectionId,string UserId,DateTimeOffset LoggedInAt);
public sealed record RagModule(string Module,string FormKey,string Caption);
