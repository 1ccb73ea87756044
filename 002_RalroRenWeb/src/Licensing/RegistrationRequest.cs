using System.Text.Json.Serialization;

namespace RalroRen.Web.Licensing;

/// <summary>Registration command carrying only the serial; its text form hides the serial.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record RegistrationRequest(string Serial)
{
    /// <summary>
    /// Unknown JSON members are rejected, and the text form hides the serial.
    /// </summary>
    public override string ToString() => "RegistrationRequest { ukryty numer }";
}
