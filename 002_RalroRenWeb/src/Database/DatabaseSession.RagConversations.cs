/*
 * Reads and appends the assistant's chat history, which is stored in MySQL tables. Reading loads
 * the current files for the request's target and the conversation, then returns at most the newest
 * 200 messages in oldest-first order. Any answer whose recorded file revisions no longer match the
 * current files is masked. Appending checks the client's conversation version and that the
 * answer's sources still match the current files. It then inserts the question and the answer and
 * bumps the version, all inside one mutation.
 */
using System.Data.Common;
using System.Text.Json;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Rag;
using Microsoft.Extensions.Configuration;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession
{
    public Task<RagConversationView> RagReadConversationAsync(FormCatalog forms, RagRequest request, string id, CancellationToken ct) =>
        AdministrationQueryAsync(request.Scope.ConnectionId, async (c, tx, info, token) =>
        {
            RagExpected(info, request.Scope);
            var files = await RagFiles(c, tx, info, forms, request.Target, token);
            var conversation = await ChatOwner(c, tx, info, request, id, false, token);
            var db = Qualified(info.Database, "g5_ai_messages");
            await using var command = Command(c, tx, $"SELECT role,content,sources,source_versions FROM {db} WHERE conversation_id=@id ORDER BY id DESC LIMIT 200");
            BusinessDb.AddWithValue(command.Parameters, "@id", id);
            var messages = new List<RagChatMessage>();
            await using (var reader = await command.ExecuteReaderAsync(token))
                while (await reader.ReadAsync(token))
                {
                    // source_versions maps file id to revision. A stored JSON null falls back to
                    // an empty map, and an empty map is never stale because Any over it is false.
                    var versions = JsonSerializer.Deserialize<Dictionary<string, string>>(SqlTextValue.Read(reader, 3))
                                   ?? new Dictionary<string, string>();
                    // A message is stale when any recorded pair has no current file with the same
                    // id and revision. For example, {"a":"3"} against a current file "a" at
                    // revision "4" is stale.
                    var stale = versions.Any(pair => !files.Any(f => f.Id == pair.Key && f.Revision == pair.Value));
                    // A stale message keeps its role but swaps its content for a fixed notice. It
                    // also drops its sources and its version map, so outdated citations are not
                    // shown.
                    messages.Add(new RagChatMessage(SqlTextValue.Read(reader, 0), stale
                            ? "Źródła tej odpowiedzi zmieniły się lub nie są już dostępne. Zadaj pytanie ponownie."
                            : SqlTextValue.Read(reader, 1),
                        stale ? [] : JsonSerializer.Deserialize<RagHit[]>(SqlTextValue.Read(reader, 2)) ?? [],
                        stale) { SourceVersions = stale ? new Dictionary<string, string>() : versions });
                }
            messages.Reverse();
            return new RagConversationView(conversation, messages);
        }, ct);

    public Task<RagConversation> RagAppendConversationAsync(IConfiguration configuration, FormCatalog forms, RagRequest request,
        string id, long version, string question, RagAnswer answer, IReadOnlyList<RagFile> sources, CancellationToken ct) =>
        MutateAsync(configuration, async (c, transaction, info, token) =>
        {
            await RequireAdministrationIdentityAsync(c, transaction, info, token);
            RagExpected(info, request.Scope);
            RagRequireWrite(info);
            var files = await RagFiles(c, transaction, info, forms, request.Target, token);
            var conversation = await ChatOwner(c, transaction, info, request, id, true, token);
            // Optimistic concurrency: the caller must send the version it last saw. Any append
            // from another window has already raised the stored version, which gives a 409 here.
            if (conversation.Version != version) throw new ApiException(409, "rag_chat_changed", "Rozmowa zmieniła się w innym oknie. Odśwież historię.");
            // Two checks: each supplied source must still exist at the same revision, and each hit
            // cited by the answer must point at one of those supplied sources.
            if (sources.Any(s => !files.Any(f => f.Id == s.Id && f.Revision == s.Revision)) || answer.Sources.Any(s => !sources.Any(f => f.Id == s.AttachmentId)))
                throw new ApiException(409, "rag_context_changed", "Źródła zmieniły się podczas odpowiedzi.");
            // A repeated Id in sources makes ToDictionary throw, which aborts the mutation.
            var versions = sources.ToDictionary(f => f.Id, f => f.Revision);
            var db = Qualified(info.Database, "g5_ai_messages");
            // The question is inserted before the answer, so the auto-increment ids keep the pair
            // in order when read back.
            RagChatMessage[] rows = [new("user", question, [], false), new("assistant", answer.Answer, answer.Sources, false)];
            foreach (var row in rows)
            {
                await using var insert = Command(c, transaction, $"INSERT INTO {db}(conversation_id,role,content,sources,source_versions,created_at) VALUES(@id,@role,@text,@sources,@versions,UTC_TIMESTAMP(6))");
                BusinessDb.AddWithValue(insert.Parameters, "@id", id);
                BusinessDb.AddWithValue(insert.Parameters, "@role", row.Role);
                BusinessDb.AddWithValue(insert.Parameters, "@text", row.Content);
                BusinessDb.AddWithValue(insert.Parameters, "@sources", JsonSerializer.Serialize(row.Sources));
                // Only the assistant row records file revisions. User rows store an empty map and
                // so never become stale when read.
                BusinessDb.AddWithValue(insert.Parameters, "@versions", JsonSerializer.Serialize(row.Role == "assistant" ? versions : new Dictionary<string, string>()));
                await insert.ExecuteNonQueryAsync(token);
            }
            // The first append to an untouched conversation with the default title renames it
            // after the question. For example, a 100-character question becomes an 80-character
            // title.
            var title = conversation.Version == 0 && conversation.Title == "Nowa rozmowa"
                ? question[..Math.Min(80, question.Length)]
                : conversation.Title;
            await using var update = Command(c, transaction, $"UPDATE {Qualified(info.Database, "g5_ai_conversations")} SET version=version+1,title=@title,updated_at=UTC_TIMESTAMP(6) WHERE id=@id");
            BusinessDb.AddWithValue(update.Parameters, "@id", id); BusinessDb.AddWithValue(update.Parameters, "@title", title);
            await update.ExecuteNonQueryAsync(token);
            // UpdatedAt comes from the application clock rather than being read back from the row,
            // so it can differ slightly from the stored updated_at.
            return conversation with { Version = version + 1, Title = title, UpdatedAt = DateTime.UtcNow };
        }, true, ct);

    /// <summary>
    /// The tables of the indexing jobs and the assistant's conversations, each written as its bare
    /// name, a space and its columns (UpgradeRagAsync adds the database prefix).
    /// </summary>
    private static readonly string[] RagPersistenceDefinitions =
    [
        "g5_rag_jobs (id VARCHAR(64) NOT NULL,user_id VARCHAR(64) NOT NULL,profile CHAR(64) CHARACTER SET ascii NOT NULL,"
            + "payload LONGTEXT NOT NULL,worker VARCHAR(64) NULL,lease_until DATETIME(6) NULL,updated_at DATETIME(6) NOT NULL,"
            + "PRIMARY KEY(id),KEY rag_job_user(user_id,profile,updated_at)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
        "g5_rag_job_files (job_id VARCHAR(64) NOT NULL,source_key VARCHAR(255) NOT NULL,entry_value TEXT NOT NULL,"
            + "PRIMARY KEY(job_id,source_key)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
        "g5_ai_conversations (id CHAR(32) CHARACTER SET ascii NOT NULL,user_id VARCHAR(64) NOT NULL,module_key VARCHAR(64) NOT NULL,"
            + "owner_id BIGINT NOT NULL,title VARCHAR(240) NOT NULL,version BIGINT NOT NULL DEFAULT 0,updated_at DATETIME(6) NOT NULL,"
            + "PRIMARY KEY(id),KEY ai_conversation_owner(user_id,module_key,owner_id,updated_at)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4",
        "g5_ai_messages (id BIGINT UNSIGNED NOT NULL AUTO_INCREMENT,conversation_id CHAR(32) CHARACTER SET ascii NOT NULL,"
            + "role VARCHAR(16) NOT NULL,content MEDIUMTEXT NOT NULL,sources MEDIUMTEXT NOT NULL,source_versions TEXT NOT NULL,"
            + "created_at DATETIME(6) NOT NULL,PRIMARY KEY(id),KEY ai_message_conversation(conversation_id,id)) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4"
    ];
}
