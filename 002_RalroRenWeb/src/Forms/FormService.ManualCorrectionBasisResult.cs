/*
 * Adds a private three-value result enum to the partial FormService class.
 */
namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private enum ManualCorrectionBasisResult
    {
        /// <summary>
        /// First member is zero, so default instances read as Unhandled.
        /// </summary>
        Unhandled,
        Handled,
        Restored
    }
}
