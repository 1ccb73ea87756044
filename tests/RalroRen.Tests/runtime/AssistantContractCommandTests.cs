using RalroRen.Web.Rag;

namespace RalroRen.Tests.Runtime;

// A chat message that asks for a contract is a form shortcut: searches find a saved contract,
// other verbs prepare a new one for the named party.
public sealed class AssistantContractCommandTests
{
    /// <summary>
    /// A chat message turns into a command only when it is a single contract request. Any other
    /// text gives null, and the message goes on as ordinary chat.
    /// </summary>
    [Fact]
    public void OpeningAContractByNumberSearchesAndOpensALoneResult()
    {
        var command = AssistantContractCommand.Read("Otwórz umowę nr 12/2026");

        Assert.NotNull(command);
        Assert.True(command.Search);
        Assert.True(command.OpenSingleResult);
        // The query keeps only what follows "nr", so a search for a numbered contract matches the
        // number itself.
        Assert.Equal("12/2026", command.Query);
        Assert.Null(command.Subject);
    }

    [Fact]
    public void AddingAContractNamesThePartyAndSplitsOffTheSubject()
    {
        var command = AssistantContractCommand.Read("dodaj umowę dla Jan Kowalski, temat: serwis kotła");

        Assert.NotNull(command);
        Assert.False(command.Search);
        Assert.False(command.OpenSingleResult);
        Assert.Equal("Jan Kowalski", command.Query);
        Assert.Equal("serwis kotła", command.Subject);
    }

    [Fact]
    public void ShowingKeepsTheWholeQuotedNameWithoutQuotes()
    {
        // Inside the „…” pair the comma and "temat:" belong to the name, so no subject is split
        // off the quoted text.
        var command = AssistantContractCommand.Read("pokaż umowę „Budmex, temat: dach”");

        Assert.NotNull(command);
        Assert.True(command.Search);
        Assert.False(command.OpenSingleResult);
        Assert.Equal("Budmex, temat: dach", command.Query);
    }

    /// <summary>
    /// A second verb joined by "i" makes a chained command. A question with no command verb is a
    /// plain question. Both give null.
    /// </summary>
    [Theory]
    [InlineData("dodaj umowę dla Jan Kowalski i wystaw fakturę")]
    [InlineData("Jaka umowa obowiązuje z firmą Budmex?")]
    public void ChainedCommandsAndOrdinaryQuestionsStayChat(string text)
    {
        Assert.Null(AssistantContractCommand.Read(text));
    }
}
