using System.Collections.Generic;

namespace RalroRen.Web.Forms;

/// <summary>
/// Parametry wyszukiwania produktow w edytorze podrzednym faktur.
/// </summary>
/// <param name="SessionId">Identyfikator sesji formularza podrzednego.</param>
/// <param name="ChildSessionId">Identyfikator roboczej sesji produktu.</param>
/// <param name="ParentValues">Wartosci wspolnego naglowka faktury.</param>
/// <param name="Values">Aktualne wartosci edytowanego produktu.</param>
/// <param name="Query">Fraza wyszukiwania.</param>
/// <param name="Field">Pole kliknietej etykiety pointera.</param>
public sealed record InvoiceChildProductSearchRequest(
    string SessionId,
    string ChildSessionId,
    Dictionary<string, string> ParentValues,
    Dictionary<string, string> Values,
    string Query,
    string Field = "nazwa");

/// <summary>
/// Parametry wyboru produktu zwracanego przez wyszukiwanie.
/// </summary>
/// <param name="SessionId">Identyfikator sesji formularza podrzednego.</param>
/// <param name="ChildSessionId">Identyfikator roboczej sesji produktu.</param>
/// <param name="ParentValues">Wartosci wspolnego naglowka faktury.</param>
/// <param name="Values">Aktualne wartosci edytowanego produktu.</param>
/// <param name="ChoiceId">Identyfikator pozycji z odpowiedzi wyszukiwania.</param>
/// <param name="ConfirmationToken">Token ostrzezenia magazynowego.</param>
/// <param name="ConfirmationAnswer">Odpowiedz na stronicowane ostrzezenie magazynowe.</param>
public sealed record InvoiceChildProductSelectRequest(
    string SessionId,
    string ChildSessionId,
    Dictionary<string, string> ParentValues,
    Dictionary<string, string> Values,
    string ChoiceId,
    string? ConfirmationToken = null,
    int? ConfirmationAnswer = null);

/// <summary>
/// Jedna pozycja zwracana przez wyszukiwanie produktu.
/// </summary>
/// <param name="Id">Identyfikator wyboru.</param>
/// <param name="ProductId">Identyfikator produktu.</param>
/// <param name="Name">Nazwa produktu.</param>
/// <param name="Quantity">Stan magazynowy tekstem.</param>
/// <param name="NetPrice">Cena netto tekstem.</param>
/// <param name="GrossPrice">Cena brutto tekstem.</param>
/// <param name="Warehouse">Skrot magazynu.</param>
public sealed record InvoiceChildProductChoice(
    string Id,
    string ProductId,
    string Name,
    string Quantity,
    string NetPrice,
    string GrossPrice,
    string Warehouse);

/// <summary>
/// Lista wyborow produktow oraz informacja o dalszych wynikach.
/// </summary>
/// <param name="Choices">Widoczne propozycje produktow.</param>
/// <param name="HasMore">Wskazuje, czy istnieja kolejne wyniki.</param>
public sealed record InvoiceChildProductChoices(
    IReadOnlyList<InvoiceChildProductChoice> Choices,
    bool HasMore);

/// <summary>
/// Parametry listowania powiazanych dokumentow origin.
/// </summary>
/// <param name="SessionId">Identyfikator sesji glownej.</param>
/// <param name="ChildSessionId">Identyfikator sesji podrzednej.</param>
/// <param name="SourceIdentity">Identyfikator glownego dokumentu.</param>
/// <param name="ParentValues">Wartosci dokumentu glownego.</param>
/// <param name="Values">Wartosci wypelniane w oknie produktu.</param>
/// <param name="Limit">Maksymalna liczba wynikow.</param>
/// <param name="Offset">Odstep wynikow.</param>
public sealed record InvoiceChildRelationRequest(
    string SessionId,
    string ChildSessionId,
    string SourceIdentity,
    Dictionary<string, string> ParentValues,
    Dictionary<string, string> Values,
    int Limit = 50,
    int Offset = 0);
