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
