namespace RalroRen.Web.Diagnostics
{
    /// <summary>
    /// Metryka otwarcia formularza po stronie klienta.
    /// </summary>
    public sealed record ClientOpenTiming(
        double TotalMs,
        double FetchMs,
        double DictionariesMs,
        double RenderMs,
        bool Succeeded,
        double ShowMs = 0.0,
        string Operation = "form.open-client",
        double StartupMs = 0.0,
        string? Module = null,
        string? FormKey = null,
        string? Source = null,
        double QueueMs = 0.0,
        double PageEventMs = 0.0,
        double ValidationMs = 0.0,
        double PreparationMs = 0.0,
        double CloseMs = 0.0,
        double ShowEventMs = 0.0);
}
