/*
 * Holds one opened form record as an immutable value: the form, its identifier, field values,
 * version, save flag, diagnostics and hooks come from the constructor, while the init-only
 * properties are set with object initializers or with-expressions. The JSON attributes decide
 * which properties are left out of serialized output.
 */
using System.Text.Json.Serialization;
using RalroRen.Web.Printing;

namespace RalroRen.Web.Forms
{
    public sealed record FormRecord(
                XmlForm Form,
        string RecordId,
        Dictionary<string, string> Values,
        string Version,
        bool CanSave,
        IReadOnlyList<string> Diagnostics,
        IReadOnlyList<string> Hooks)
    {
        /// <summary>
        /// Never serialized, whatever its value, and only visible inside this assembly.
        /// </summary>
        [JsonIgnore] internal SourceModalFormValues? ClosedModalValues { get; init; }
        public bool CloseRequested { get; init; }
        /// <summary>
        /// Omitted from JSON when false, so a reader of the output must treat a missing property as
        /// false.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool InitialScenarioEditor { get; init; }
        public FormOpeningCommand? OpeningRequested { get; init; }
        /// <summary>
        /// Nullable with no ignore attribute, so null, true and false are all written and null
        /// stays distinct from false.
        /// </summary>
        public bool? CloseAccepted { get; init; }
        public SourcePrintDocument? PrintDocument { get; init; }
        public bool ReadOnly { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool OnlyModal { get; init; }
        public bool NativeHost { get; init; }
        public bool HasRecordXmlExport { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool HasAttachmentPhotoCollector { get; init; }
        /// <summary>
        /// Collections default to empty arrays, so they are not null unless a caller sets null
        /// explicitly.
        /// </summary>
        public IReadOnlyList<string> NativeEditors { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> NativeChoices { get; init; } = Array.Empty<string>();
        public string? SessionId { get; init; }
        public bool? RequiresShowEvent { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool RelatedRefreshOnSaveOnly { get; init; }
        public IReadOnlyList<RalroRen.Web.Pascal.PascalMessage> Messages { get; init; } = Array.Empty<RalroRen.Web.Pascal.PascalMessage>();
        public IReadOnlyList<HookRun> LifecycleHooks { get; init; } = Array.Empty<HookRun>();
        public IReadOnlyList<FormScriptButton> ScriptButtons { get; init; } = Array.Empty<FormScriptButton>();
        public IReadOnlyList<string> EventFields { get; init; } = Array.Empty<string>();
        public IReadOnlyList<FormEventPage> EventPages { get; init; } = Array.Empty<FormEventPage>();
        public IReadOnlyList<FormEventBinding> EventBindings { get; init; } = Array.Empty<FormEventBinding>();
        public IReadOnlyDictionary<string, string> HostEffects { get; init; } = new Dictionary<string, string>();
        public LegacyFormLayout SourceLayout { get; init; }
        /// <summary>
        /// Left out of JSON when null, so the property appears only when a value was set.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BranchFormOrigin? BranchOrigin { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public IReadOnlyList<string>? BranchPickerFields { get; init; }
        /// <summary>
        /// Has no initializer, so it is null unless set explicitly.
        /// </summary>
        public IReadOnlyDictionary<string, LegacyFieldOptions> FieldOptions { get; init; }
    }
}
