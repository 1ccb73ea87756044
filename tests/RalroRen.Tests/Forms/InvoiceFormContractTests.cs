using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// What an invoice form's script may use: the host's function and object table decides which calls
// compile, which control members a script may set, and which extras only a cart form offers.
public sealed class InvoiceFormContractTests
{
    [Fact]
    public void ScriptsSetControlStateReadTheDatabaseAndSeeTheCartTreeOnlyOnCartForms()
    {
        var form = InvoiceFormPascalHost.Capabilities;
        var cart = InvoiceFormPascalHost.CartCapabilities;

        Assert.Equal("TDatabase", form.GlobalType("BinDB"));
        Assert.True(form.Member("TAdvEdit", "Text")!.Writable);
        Assert.False(form.Member("TColumnComboBox", "Handle")!.Writable);
        Assert.True(form.Member("TFormControl", "SetFocus")!.Callable);

        Assert.Null(form.Function("ActiveTableVTS"));
        Assert.Null(form.Object("TVirtualStringTree"));
        Assert.True(cart.SupportsFunction("ActiveTableVTS", 0));
        Assert.NotNull(cart.Object("TVirtualStringTree"));
    }
}
