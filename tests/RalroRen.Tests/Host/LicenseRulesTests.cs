using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using RalroRen.Web.Licensing;

namespace RalroRen.Tests.Host;

// The licence rules the host applies to every request: what an ended trial or a lapsed licence
// still lets through, and which edition and seats a status grants.
public sealed class LicenseRulesTests
{
    private static HttpContext Request(string method, string path, string? route = null, string? id = null)
    {
        var context = new DefaultHttpContext();
        context.Request.Method = method;
        context.Request.Path = path;
        if (route is not null)
            context.SetEndpoint(new RouteEndpoint(_ => Task.CompletedTask, RoutePatternFactory.Parse(route), 0, null, null));
        if (id is not null)
            context.Request.RouteValues["id"] = id;
        return context;
    }

    [Theory]
    [InlineData("GET", "/api/forms/04_faktury/dk_faktury/records/5", null, null, true)]
    [InlineData("POST", "/api/license/register", null, null, true)]
    [InlineData("POST", "/api/licenses", null, null, false)]
    [InlineData("POST", "/api/forms/04_faktury/dk_faktury/records", "/api/forms/{module}/{key}/records", null, false)]
    [InlineData("POST", "/api/forms/m/k/records/5/navigation-open", "/api/forms/{module}/{key}/records/{id}/navigation-open", "5", true)]
    [InlineData("POST", "/api/forms/m/k/records/0/navigation-open", "/api/forms/{module}/{key}/records/{id}/navigation-open", "0", false)]
    [InlineData("POST", "/api/tools/cashier", "/api/tools/cashier", null, true)]
    public void ReadOnlyModeLetsThroughOnlyViewingAndRegistration(string method, string path, string? route, string? id, bool allowed) =>
        Assert.Equal(allowed, ReadOnlyLicenseRequests.Allows(Request(method, path, route, id)));

    private static LicenseStatus Status(string mode, bool developer, bool canUse, int? edition, int? seats) =>
        new(mode, developer, canUse, 63, 2026, 7, 0, null, null, edition, seats, "", null) { TrialEdition = 3 };

    [Theory]
    [InlineData("trial", false, true, null, null, 3, 1)] // a trial works in the trial edition
    [InlineData("trial-expired", false, true, null, null, 3, 1)] // an ended trial keeps it for the preview
    [InlineData("registered", false, true, 2, 5, 2, 5)]
    [InlineData("registration-expired", false, false, 2, 5, -1, 0)] // a refused serial grants nothing
    [InlineData("developer", true, true, null, null, 5, 999)]
    public void EditionAndSeatsFollowTheStatus(string mode, bool developer, bool canUse, int? edition, int? seats, int effectiveEdition, int effectiveSeats)
    {
        var status = Status(mode, developer, canUse, edition, seats);
        Assert.Equal((effectiveEdition, effectiveSeats), (status.EffectiveEdition, status.EffectiveSeats));
    }
}
