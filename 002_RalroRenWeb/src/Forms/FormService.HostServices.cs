using System.Text.Json;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    /// <summary>
    /// Closes a form session without saving: a virtual dialog or modal flow waiting on it learns
    /// that it was cancelled, and its ODT and file inputs are released. A session of another scope
    /// or one already closed is left as it is.
    /// </summary>
    public async Task CloseAsync(string module, string key, string id, string sessionId, CancellationToken ct = default)
    {
        var scope = FormSessionScope.From(await _database.GetStatusAsync(ct), module, key, id);
        _virtualDialogs.Closed(sessionId, scope, false);
        _modalFlows.Closed(sessionId, scope, id);
        _sessions.Close(sessionId, scope);
        _sourceOdtInputs.Release(sessionId);
        _sourceFileInputs.Release(sessionId);
    }

    /// <summary>
    /// Keeps an open form session from expiring, and with it the forms it was opened from. False
    /// when the session is gone or belongs to another scope, or when no database session is
    /// connected.
    /// </summary>
    public async Task<bool> KeepAliveAsync(string module, string key, string id, string sessionId, CancellationToken ct)
    {
        var status = await _database.GetStatusAsync(ct);
        if (!status.Connected || status.ApplicationSession is null) return false;
        if (!_sessions.TryKeepAlive(sessionId, FormSessionScope.From(status, module, key, id), out var parent))
            return false;
        while (parent is not null && _sessions.TryKeepAlive(parent.SessionId, parent.Scope, out parent))
        {
        }
        return true;
    }

    /// <summary>
    /// Binds the script host's confirmations and input prompts of a save to the reply the user
    /// gave earlier; a question with no recorded answer is raised to the client.
    /// </summary>
    internal static void BindSaveQuestions(PascalExecutionContext context, NativeConfirmationSessions.Reply? confirmation)
    {
        var answers = new SaveQuestionAnswers { context = context, confirmation = confirmation };
        switch (context.Host)
        {
            case InvoiceFormPascalHost invoice:
                invoice.ConfirmSourceAction = answers.Answer;
                invoice.BindSourceInputs(answers.AnswerInput);
                break;
            case SetupFormPascalHost setup:
                setup.BindSettings(answers.AnswerInput);
                break;
        }
    }

    /// <summary>
    /// Copies the script state of one context of a form into another: values, globals, host
    /// values, buttons, pending reports and the positions of the recorded external calls. With
    /// <paramref name="recordId"/> the record id follows too, as after a save that assigned one.
    /// </summary>
    internal static void CopySourceState(PascalExecutionContext source, PascalExecutionContext target, bool recordId = false)
    {
        if (ReferenceEquals(source, target)) return;
        source.FlushDynamicControls?.Invoke();
        Replace(target.Values, source.Values);
        Replace(target.HostValues, source.HostValues);
        target.Globals.Clear();
        foreach (var item in PascalValueState.Snapshot(source.Globals)) target.Globals.Add(item.Key, item.Value);
        target.Buttons.Clear();
        target.Buttons.AddRange(source.Buttons);
        target.PendingReports.Clear();
        target.PendingReports.AddRange(source.PendingReports);
        target.SourceHttpPosition = source.SourceHttpPosition;
        target.SourceClockPosition = source.SourceClockPosition;
        SourceCompanyCreation.Copy(source, target);
        SourceControlEnabled.Copy(source, target);
        if (recordId) target.RecordId = source.RecordId;

        static void Replace(Dictionary<string, string> into, Dictionary<string, string> from)
        {
            into.Clear();
            foreach (var item in from) into[item.Key] = item.Value;
        }
    }

    /// <summary>
    /// A script asked for user input (a question, a selection or a window) where the save cannot
    /// pause for it; the failure names the script call that asked.
    /// </summary>
    internal static ApiException SaveInputContinuationRequired(PascalHostCallSite? site) =>
        new(422, "form_save_input_continuation",
            "Skrypt zapisu wymaga odpowiedzi użytkownika, której nie można udzielić w trakcie zapisu. Dokończ działanie skryptu przed zapisem.")
        {
            PascalFunction = site?.Routine
        };

    /// <summary>
    /// Answers script prompts raised during a save from the reply the user gave earlier.
    /// </summary>
    sealed class SaveQuestionAnswers
    {
        public PascalExecutionContext context;
        public NativeConfirmationSessions.Reply? confirmation;

        internal int Answer(IReadOnlyList<object> arguments)
        {
            NativeSourceQuestion question = NativeSourceQuestion.Read(arguments, context.ActiveHostCallSite);
            // With no reply yet, the question is thrown so the client can ask it and retry the
            // save with an answer.
            return (confirmation ?? throw new NativeFormConfirmation(question)).Answer(question);
        }

        internal string AnswerInput(NativeSourceQuestion question)
        {
            string? answer = confirmation?.AnswerInput(question);
            // A null answer also means the question was not answered yet, so it is raised the same
            // way.
            if (answer is null)
                throw new NativeFormConfirmation(question);
            return answer;
        }
    }
}
