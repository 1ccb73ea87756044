using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

namespace RalroRen.Tests.Navigation;

// A list's XML "where" condition becomes SQL on the list's own table with every literal bound as
// a parameter; what it can't express safely stops the read, and a child list counts as narrowed
// to its parent only when a parent value is bound by equality.
public sealed class NavigationPredicateTests
{
    [Fact]
    public void CompilesTheSourceConditionWithBoundLiterals()
    {
        var plan = NavigationPredicate.Compile("Status = 1 AND nazwa LIKE 'O''Neil%' OR data [[= DATE_SUB(NOW(), INTERVAL 30 DAY)",
            "dk_klienci", ["status", "nazwa", "data"]);
        Assert.Equal("(((`dk_klienci`.`status` = @navp0) AND (`dk_klienci`.`nazwa` LIKE @navp1)) OR " +
            "(`dk_klienci`.`data` <= DATE_SUB(NOW(), INTERVAL @navp2 DAY)))", plan.Sql);
        Assert.Equal(["@navp0", "@navp1", "@navp2"], plan.Parameters.Select(p => p.Name));
        Assert.Equal<object?>([1L, "O'Neil%", 30], plan.Parameters.Select(p => p.Value));
        Assert.Equal(["data", "nazwa", "status"], plan.Columns);
    }

    [Theory]
    [InlineData("dk_inne.id = 1", "navigation_condition_unsupported")]     // another table needs a join
    [InlineData("id = 1; DELETE FROM dk_klienci", "navigation_condition_unsupported")]
    [InlineData("id = 1 id", "navigation_condition_unsupported")]          // trailing text
    [InlineData("SLEEP(5) = 0", "navigation_condition_unsupported")]       // unknown function
    [InlineData("brak = 1", "navigation_schema_unsupported")]              // column not in the table
    [InlineData("id = :id_k:", "child_context_missing")]                   // parent value not supplied
    public void StopsTheReadOnWhatItCannotBind(string source, string code)
    {
        var error = Assert.Throws<ApiException>(() => NavigationPredicate.Compile(source, "dk_klienci", ["id", "id_k"],
            new Dictionary<string, object?>()));
        Assert.Equal((422, code), (error.StatusCode, error.Code));
    }

    [Theory]
    [InlineData("id_k = :id_k:", true)]
    [InlineData("id_k = :id_k: AND id > 0", true)]
    [InlineData("id_k = :id_k: OR id > 0", false)]
    [InlineData("NOT id_k = :id_k:", false)]
    [InlineData("id_k > :id_k:", false)]
    public void CountsAsNarrowedToTheParentOnlyThroughABoundEquality(string source, bool bound)
    {
        var plan = NavigationPredicate.Compile(source, "dk_klienci", null, new Dictionary<string, object?> { ["id_k"] = 7 });
        Assert.Equal(bound, plan.ContextBound);
        Assert.Equal(7, plan.Parameters[0].Value);
    }

    [Fact]
    public void AJoinedAliasReportsItsWholeJoinWordsAndCondition()
    {
        const string sql = "SELECT f.id FROM dk_faktury f LEFT JOIN dk_firmy k ON k.id = f.id_firmy JOIN dk_waluty w ON w.id = f.waluta";

        Assert.Equal(("LEFT JOIN", "k.id = f.id_firmy"), SourceRawOwnerAlias.JoinBinding(sql, "k"));
        Assert.Equal(("JOIN", "w.id = f.waluta"), SourceRawOwnerAlias.JoinBinding(sql, "w"));
    }
}
