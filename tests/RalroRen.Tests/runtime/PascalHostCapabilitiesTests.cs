/*
 * Checks that a run sees a frozen, case-insensitive copy of a host's function and global tables,
 * that added functions replace host entries of the same name, that the instruction limit is
 * checked when the snapshot is taken, and that the XML buffer object decodes entities in
 * attributes.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Tests.Runtime;

// Every host (form, list, print) hands the interpreter its function table; a run works on a
// snapshot of it, with the script's own extra functions laid over the host's.
public sealed class PascalHostCapabilitiesTests
{
    [Fact]
    public void SnapshotLaysAdditionalFunctionsOverTheHostsAndKeepsLaterChangesOut()
    {
        var capabilities = new PascalHostCapabilities
        {
            Functions = new(StringComparer.OrdinalIgnoreCase) { ["PrintPreview"] = new("void", 1, 2) },
            Globals = new(StringComparer.OrdinalIgnoreCase) { ["MB_OK"] = "integer" }
        };

        // "printpreview" matches the host's "PrintPreview" despite its case, so its argument
        // counts replace the host's: 0 arguments is supported, 1 is not.
        var snapshot = capabilities.Snapshot(new Dictionary<string, PascalHostFunctionSignature>
            { ["printpreview"] = new("string", 0, 0), ["XML2HTML"] = new("string", 2, 2) });
        // Changes made after Snapshot stay out of it, as the lookups of GetValue and MB_YESNO
        // show.
        capabilities.Functions["GetValue"] = new("string", 1, 1);
        capabilities.Globals["MB_YESNO"] = "integer";

        Assert.True(snapshot.SupportsFunction("PRINTPREVIEW", 0));
        Assert.False(snapshot.SupportsFunction("PrintPreview", 1));
        Assert.True(snapshot.SupportsFunction("xml2html", 2));
        Assert.Null(snapshot.Function("GetValue"));
        Assert.Equal("integer", snapshot.GlobalType("mb_ok"));
        Assert.Null(snapshot.GlobalType("MB_YESNO"));
    }

    [Fact]
    public void SnapshotRefusesAnInstructionLimitOutsideItsRange()
    {
        Assert.Throws<ArgumentException>(() => new PascalHostCapabilities { InstructionLimit = 0 }.Snapshot());
    }

    [Fact]
    public void XmlBufferGetAttrDecodesEscapedBrackets()
    {
        // A TXMLBuffers object is created with a nil argument; ParseXMLCode then yields a document
        // whose element is passed to GetAttr.
        PascalXmlObjects.TryCreate(new PascalExecutionContext(new Dictionary<string, string>(), null, "", "test"), "TXMLBuffers.Create", [PascalNil.Instance], out var created);
        var buffers = (IPascalHostObject)created;
        var root = ((IPascalHostObject)buffers.InvokeMember("ParseXMLCode", ["<a v=\"1 &lt; 2 &gt; 0\"/>"])).GetMember("DocumentElement");

        Assert.Equal("1 < 2 > 0", buffers.InvokeMember("GetAttr", [root, "v", ""]));
    }
}
