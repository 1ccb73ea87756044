using RalroRen.Web.Licensing;

namespace RalroRen.Web.Programs;

/// <summary>
/// The program catalogue of the installation and the choice of the program a session works in.
/// </summary>
public static class ProgramSelectionEndpoints
{
    public static IServiceCollection AddProgramSelection(this IServiceCollection services) =>
        services.AddSingleton<ProgramCatalog>().AddSingleton<ProgramSelection>();

    /// <summary>
    /// GET lists the programs with the current choice and whether the licence lets it change; POST
    /// with a program id selects it, through the licence, which may refuse or keep the choice.
    /// </summary>
    public static void MapProgramSelection(this WebApplication app)
    {
        app.MapGet("/api/programs", async (ProgramSelection programs, LicenseService licenses, CancellationToken ct) =>
            Results.Json(await ChoicesAsync(programs, licenses, ct)));
        app.MapPost("/api/programs/{id:int}", async (int id, ProgramSelection programs, LicenseService licenses, CancellationToken ct) =>
        {
            await licenses.SelectProgramAsync(id, ct);
            return Results.Json(await ChoicesAsync(programs, licenses, ct));
        });
    }

    private static async Task<ProgramChoices> ChoicesAsync(ProgramSelection programs, LicenseService licenses, CancellationToken ct)
    {
        var (allowed, durable) = await licenses.ProgramChangeAsync(ct);
        return programs.Choices() with { CanChange = allowed, DeveloperChange = durable };
    }
}
