/*
 * Builds the web application through CreateCore and, if building throws, records the exception in
 * an error journal before rethrowing it.
 */
using RalroRen.Web.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace RalroRen.Web;

public static partial class WebHostFactory
{
    private const string ErrorRecordedKey = "MeteorytDesktop.ErrorRecorded";

    public static WebApplication Create(
        string[] args,
        string? contentRoot = null,
        Action<IServiceCollection>? configureServices = null)
    {
        try
        {
            return CreateCore(args, contentRoot, configureServices);
        }
        catch (Exception exception)
        {
            // Any failure while journaling is swallowed, so the original startup exception still
            // reaches the caller.
            try
            {
                // Configuration is rebuilt here because the failed build supplies none.
                var configuration = new ConfigurationBuilder()
                    .SetBasePath(contentRoot ?? Directory.GetCurrentDirectory())
                    .AddJsonFile("appsettings.json", optional: true)
                    .AddEnvironmentVariables()
                    .AddCommandLine(args)
                    .Build();
                new ErrorJournal(configuration, null).RecordException(exception, "web", "startup", "web_startup", null, null);
            }
            catch
            {
            }
            // Rethrows with the original stack trace intact.
            throw;
        }
    }
}
