using System.Xml.Linq;
using RalroRen.Web.Forms;

namespace RalroRen.Tests.Forms;

// A checklist field stores its ticked options as text (checklist) or as a sum of bit weights
// (checkboxlist); options the web form cannot store that way leave the field unsupported.
public sealed class FormChecklistTests
{
    private static FormChecklist? Read(string field) => SourceChecklists.Read(XElement.Parse(field));

    [Fact]
    public void ChecklistsStoreTextOrBitWeights()
    {
        var text = Read("<field name=\"kanaly\" type=\"varchar\" mtype=\"checklist\" csv=\"mail;sms\"/>")!;
        Assert.Equal((true, "csv"), (text.Supported, text.Kind));
        Assert.Equal([new FormOption("mail", "mail"), new FormOption("sms", "sms")], text.Options);

        var flags = Read("<field name=\"prawa\" type=\"int\" mtype=\"checkboxlist\"><option id=\"1\">Odczyt</option><option id=\"4\">Zapis</option></field>")!;
        Assert.Equal((true, "flags"), (flags.Supported, flags.Kind));
        Assert.Null(Read("<field name=\"nazwa\" type=\"varchar\"/>"));
    }

    [Theory]
    [InlineData("<field name=\"k\" type=\"int\" mtype=\"checklist\" csv=\"a\"/>")] // text list in a number
    [InlineData("<field name=\"k\" type=\"varchar\" mtype=\"checklist\" sql=\"select 1\"/>")]
    [InlineData("<field name=\"k\" type=\"varchar\" mtype=\"checklist\"><option where=\"x=1\">a</option></field>")]
    [InlineData("<field name=\"k\" type=\"varchar\" mtype=\"checklist\" csv=\"a;a\"/>")]
    [InlineData("<field name=\"k\" type=\"int\" mtype=\"checkboxlist\"><option id=\"6\">a</option></field>")] // not one bit
    [InlineData("<field name=\"k\" type=\"int\" mtype=\"checkboxlist\"><option id=\"8\">a</option><option id=\"08\">b</option></field>")]
    public void OptionsThatCannotBeStoredLeaveTheFieldUnsupported(string field)
    {
        var checklist = Read(field)!;
        Assert.False(checklist.Supported);
        Assert.Empty(checklist.Options);
    }
}
