using System.Net;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RalroRen.Web.Database;
using RalroRen.Web.Rag;

namespace RalroRen.Tests.Host;

// The assistant and the RAG settings stay behind the developer check, so the endpoints refuse and
// these tests call what they call, against the AI stand-in: the local model list and a chat with a
// local model (Assistant:LocalOllamaUrl), an OpenAI chat (Assistant:OpenAiUrl), and the RAG
// settings saved and tested through RagService against the stand-in's embeddings.
[Collection("web host")]
public sealed class AssistantModelJobTests(WebHostFixture host)
{
    [Fact]
    public async Task TheLocalModelsAreListedAndAnswerAndAnUnpulledModelIsRefused()
    {
        // The endpoint answers 403, so the jobs below are called directly.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.GetAsync("/api/assistant/models")).Status);
        // Two models are pulled, but only the chat model comes back from the list.
        await host.StubAsync("/api/pull", new { model = "bielik:7b" });
        await host.StubAsync("/api/pull", new { model = "nomic-embed-text" });
        var configuration = host.Services.GetRequiredService<IConfiguration>();
        var client = new RagModelClient(configuration);
        var local = LocalOllamaModels.Profile(configuration);

        Assert.Equal(["bielik:7b"], (await LocalOllamaModels.List(client, local, default)).Select(model => model.Name));
        Assert.True(await LocalOllamaModels.RequireLocalChat(client, local, "bielik:7b", default));
        // A model that was never pulled is refused before any chat is attempted.
        var error = await Assert.ThrowsAsync<ApiException>(() => LocalOllamaModels.RequireLocalChat(client, local, "llama3:8b", default));
        Assert.Equal("assistant_ollama_model", error.Code);

        var asked = new ChatMessage(ChatRole.User, "Ile faktur wystawiono w maju?");
        // The reply names the model and counts the question's words, which shows which model
        // answered.
        var answer = await new RagChatClient(client, local with { OllamaModel = "bielik:7b" }).GetResponseAsync([asked]);
        Assert.Equal("bielik:7b: pytanie „Ile faktur wystawiono w maju?” ma 5 słów.", answer.Text);
        // With the openai provider the chat goes to the OpenAI model and its key instead of a
        // local model.
        var openAi = new RagSettings { ChatProvider = "openai", OpenAiModel = "gpt-test", OpenAiKey = "klucz" };
        Assert.StartsWith("gpt-test: pytanie „Ile faktur", (await new RagChatClient(client, openAi).GetResponseAsync([asked])).Text);
    }

    [Fact]
    public async Task TheRagSettingsAreSavedAndTestedAgainstTheEmbeddings()
    {
        await host.LoginAsync();
        await host.StubAsync("/api/pull", new { model = "nomic-embed-text" });
        var rag = host.Services.GetRequiredService<RagService>();
        // The scope comes from the status call, so the settings are saved where the status reads
        // them.
        var scope = (await rag.Status(default, false)).Scope;

        await rag.Save(new(scope, new RagSettings { EmbeddingUrl = host.StubUrl, EmbeddingModel = "nomic-embed-text", Dimensions = 64 }), default);
        var test = System.Text.Json.JsonSerializer.SerializeToElement(await rag.Test(scope, default));
        // The test reports the dimensions of the embedding it received, here the 64 that were
        // saved.
        Assert.Equal((true, 64), (test.GetProperty("ok").GetBoolean(), test.GetProperty("dimensions").GetInt32()));

        // Saving settings for a model that was never pulled still succeeds. Only the test fails,
        // with rag_service_http.
        await rag.Save(new(scope, new RagSettings { EmbeddingUrl = host.StubUrl, EmbeddingModel = "bge-m3", Dimensions = 64 }), default);
        Assert.Equal("rag_service_http", (await Assert.ThrowsAsync<ApiException>(() => rag.Test(scope, default))).Code);
    }
}
