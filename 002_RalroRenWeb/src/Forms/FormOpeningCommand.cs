namespace RalroRen.Web.Forms;

/// <summary>What a form's OnOpening asked of the user before opening.</summary>
public sealed record FormOpeningCommand(string? Token, FormConfirmationCommand? Question);
