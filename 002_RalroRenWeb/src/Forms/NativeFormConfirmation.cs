/*
 * An exception that carries a native source question up to its catcher.
 */
namespace RalroRen.Web.Forms;

internal sealed class NativeFormConfirmation : Exception
{
    public NativeFormConfirmation(NativeSourceQuestion question) => Question = question;
    internal NativeSourceQuestion Question { get; }
}
