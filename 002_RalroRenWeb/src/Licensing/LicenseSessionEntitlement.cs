namespace RalroRen.Web.Licensing;

/// <summary>Entitlement of a licensed session; its text form hides the serial.</summary>
public sealed record LicenseSessionEntitlement(string Serial, int Seats, bool Developer)
{
    /// <summary>
    /// Keeps the serial out of logs and debugger output.
    /// </summary>
    public override string ToString() => "LicenseSessionEntitlement { numer ukryty }";
}
