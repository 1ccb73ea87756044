/*
 * Request body holding one session string; JSON carrying unknown properties is rejected.
 */
using System.Text.Json.Serialization;

namespace RalroRen.Web.Navigation;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record NavigationCounterRequest(string Session);
