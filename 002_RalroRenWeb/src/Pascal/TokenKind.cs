/*
 * Lists the five token kinds used by the Pascal code, with End among them.
 */
namespace RalroRen.Web.Pascal;

internal enum TokenKind { Identifier, Number, Text, Symbol, End }
