using System.Xml.Linq;
using RalroRen.Web.Columns;

namespace RalroRen.Tests.Navigation;

// Which list columns a user sees, can search and can configure: the column catalogue, list reads
// and child tables all follow these attribute rules of the source XML.
public sealed class SourceColumnPolicyTests
{
    private static XElement Field(string attributes) => XElement.Parse($"<field name=\"nazwa\" {attributes}/>");

    [Theory]
    [InlineData("", true)]
    [InlineData("visible=\"false\"", false)]
    [InlineData("defaultvisible=\"false\"", false)]
    [InlineData("ifcloud=\"true\"", false)]
    [InlineData("visible=\"False\"", true)] // only the exact lowercase word hides
    [InlineData("ifcloud=\"false\"", true)]
    public void HidesAColumnOnlyForTheExactSourceWords(string attributes, bool visible)
    {
        var field = Field(attributes);
        Assert.Equal(visible, SourceColumnPolicy.DefaultVisible(field));
        // The dictionary form used by child tables reads the same attributes the same way.
        Assert.Equal(visible, SourceColumnPolicy.DefaultVisible(
            field.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value)));
    }

    [Fact]
    public void TurnsSearchAndConfigurationOffOnlyWithLowercaseFalse()
    {
        Assert.False(SourceColumnPolicy.Searchable(Field("search=\"false\"")));
        Assert.True(SourceColumnPolicy.Searchable(Field("search=\"False\"")));
        Assert.True(SourceColumnPolicy.Searchable(new Dictionary<string, string>()));
        Assert.False(SourceColumnPolicy.Configurable(Field("table_configuration=\"false\"")));
        Assert.True(SourceColumnPolicy.Configurable(Field("")));
    }
}
