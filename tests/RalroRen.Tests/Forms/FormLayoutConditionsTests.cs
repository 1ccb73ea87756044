using System.Xml.Linq;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Tests.Forms;

// A form's layout shows a field only while its if* conditions, its own and those of the panel
// around it, hold for this licence, user and database.
public sealed class FormLayoutConditionsTests
{
    /// <summary>
    /// Each field carries one condition: a licence flag (ifczk), a series (ifseries), one of
    /// several tables existing (iftableexists), or a hidden panel around it.
    /// </summary>
    private static readonly XDocument Config = XDocument.Parse("""
        <module><tables><table name="dk_zlecenia"><form/>
          <field name="nazwa" type="varchar"/>
          <field name="cena_zakupu" type="double" ifczk="true"/>
          <field name="nowosc" type="varchar" ifseries="2030"/>
          <field name="magazyn" type="int" iftableexists="dk_magazyn|dk_magazyny"/>
          <panel caption="Ukryty" visible="false"><field name="uwagi" type="text"/></panel>
        </table></tables></module>
        """);

    /// <summary>
    /// The same licence is used for every case. Under it the ifseries="2030" field never shows.
    /// </summary>
    private static readonly LicenseStatus License = new("registered", false, true, 63, 2026, 7, 0, null, null, 2, 5, "", null);

    /// <summary>
    /// The first argument hides purchase prices. The tables are those treated as existing in the
    /// database. Only names of fields not hidden are returned, in layout order.
    /// </summary>
    private static IEnumerable<string> Visible(bool hidePurchasePrices, params string[] tables)
    {
        var layout = LegacyFormLayoutCatalog.Parse(Config, "01_zlecenia", "dk_zlecenia", "default");
        var permissions = new NavigationPermissionContext(true, hidePurchasePrices, tables.ToHashSet(), false);
        return LegacyFormLayoutService.ResolveContext(layout, License, permissions).Fields
            .Where(field => !field.Hidden).Select(field => field.Name);
    }

    [Fact]
    public void FieldsShowOnlyWhileTheirConditionsHold()
    {
        // Hiding purchase prices removes cena_zakupu, and without a magazyn table magazyn goes
        // too. uwagi stays hidden in every case because its panel is invisible.
        Assert.Equal(["nazwa"], Visible(true, "dk_zlecenia"));
        // One existing table of the "|" list is enough to show magazyn.
        Assert.Equal(["nazwa", "cena_zakupu", "magazyn"], Visible(false, "dk_zlecenia", "dk_magazyny"));
    }

    [Fact]
    public void EachRecordMenuItemIsOneAction()
    {
        var layout = LegacyFormLayoutCatalog.Parse(XDocument.Parse("""
            <module><tables><table name="dk_zlecenia"><form/>
              <field name="nazwa" type="varchar"/>
              <menu name="menu1"><item name="mn1" caption="Drukuj" onclick="##btnprint"/><item name="mn2" caption="Strona" onclick="#showie#https://example.com"/></menu>
            </table></tables></module>
            """), "01_zlecenia", "dk_zlecenia", "default");

        // Both menu items become actions of their own, whatever their onclick holds.
        Assert.Equal(["mn1", "mn2"], layout.Actions.Where(action => action.Kind == "xml-button-item").Select(action => action.Name));
        // The total counts one more action besides the two items.
        Assert.Equal(3, layout.Actions.Count);
    }
}
