using RalroRen.Web.Database;

namespace RalroRen.Tests.Database;

// A module's script sees only the tables its host binds; a nested binding ends with its scope.
public sealed class ModuleSqlAccessTests
{
    [Fact]
    public void NestedBindingsRestoreTheOuterScope()
    {
        Assert.True(ModuleSqlAccess.Allows("dk_faktury"));
        using (ModuleSqlAccess.Bind(null, table => table == "dk_faktury"))
        {
            Assert.False(ModuleSqlAccess.Allows("dk_users"));
            using (ModuleSqlAccess.Bind(null, table => table == "dk_users"))
                Assert.False(ModuleSqlAccess.Allows("dk_faktury"));
            Assert.True(ModuleSqlAccess.Allows("dk_faktury"));
        }
        Assert.True(ModuleSqlAccess.Allows("dk_users"));
    }
}
