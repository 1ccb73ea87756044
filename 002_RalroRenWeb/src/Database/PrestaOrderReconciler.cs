namespace RalroRen.Web.Database;

/// <summary>Wejście przetwarzania jednej strony zamówień.</summary>
internal sealed record PrestaOrderPageRequest(string Scope, long ProfileId);

/// <summary>Wynik jednej strony: liczba przetworzonych oraz czy pozostaje praca.</summary>
internal sealed record PrestaOrderPageResult(int Processed, bool More);
