namespace RalroRen.Web.Attachments;

using System.Text.Json.Serialization;

/// <summary>
/// A positional record's compiler-generated Deconstruct would cover only the five constructor
/// parameters anyway; the explicit one keeps that shape fixed so init-only members such as
/// CompatibilityRevision never join it.
/// </summary>
public sealed record AttachmentSettingsSnapshot(
    AttachmentScope Scope,
    string Revision,
    AttachmentSettings Settings,
    bool HasPassword,
    long MaximumBytes)
{
    // Deliberately deconstructs only the persisted settings contract. Future
    // presentation-only members must remain available without forcing consumers
    // away from this stable five-value positional shape.
    public void Deconstruct(
        out AttachmentScope Scope,
        out string Revision,
        out AttachmentSettings Settings,
        out bool HasPassword,
        out long MaximumBytes)
    {
        Scope = this.Scope;
        Revision = this.Revision;
        Settings = this.Settings;
        HasPassword = this.HasPassword;
        MaximumBytes = this.MaximumBytes;
    }

    public string? CompatibilityRevision { get; init; }
}

public sealed record AttachmentSettingsRequest(
    AttachmentScope Scope,
    string Revision,
    AttachmentSettings Settings)
{
    /// <summary>
    /// Mirrors the three constructor parameters so later init-only members can be added without
    /// changing this deconstruction.
    /// </summary>
    public void Deconstruct(
        out AttachmentScope Scope,
        out string Revision,
        out AttachmentSettings Settings)
    {
        Scope = this.Scope;
        Revision = this.Revision;
        Settings = this.Settings;
    }
}

public sealed record AttachmentItem(
    string Id,
    string Name,
    string FileName,
    long Size,
    string Category,
    string Description,
    string Table,
    string RecordId)
{
    // Existing construction and consumers use this stable eight-field tuple shape.
    // Unlink capability is optional and serialized, but intentionally outside
    // this positional record-compatibility contract.
    public void Deconstruct(
        out string Id,
        out string Name,
        out string FileName,
        out long Size,
        out string Category,
        out string Description,
        out string Table,
        out string RecordId)
    {
        Id = this.Id;
        Name = this.Name;
        FileName = this.FileName;
        Size = this.Size;
        Category = this.Category;
        Description = this.Description;
        Table = this.Table;
        RecordId = this.RecordId;
    }

    /// <summary>
    /// Defaults to true, so an item that never sets it reports that it can be unlinked.
    /// </summary>
    public bool CanUnlink { get; init; } = true;

    [JsonIgnore]
    internal string Folder { get; init; } = "0";

    /// <summary>
    /// These nullable members stay null unless the source supplies them, letting the JSON tell "not
    /// known" apart from zero or false.
    /// </summary>
    public long? Downloads { get; init; }
    public DateTimeOffset? ModifiedAt { get; init; }
    public string ModifiedBy { get; init; } = "";
    public DateTimeOffset? CreatedAt { get; init; }
    public bool? Public { get; init; }
}

public sealed record AttachmentListing(
    AttachmentScope Scope,
    IReadOnlyList<AttachmentItem> Items,
    bool HasMore,
    long MaximumBytes,
    bool ReadOnly = false)
{
    // Deliberately deconstructs only the original five presentation fields.
    // Provider-supplied Categories remain available as a direct safe property.
    public void Deconstruct(
        out AttachmentScope Scope,
        out IReadOnlyList<AttachmentItem> Items,
        out bool HasMore,
        out long MaximumBytes,
        out bool ReadOnly)
    {
        Scope = this.Scope;
        Items = this.Items;
        HasMore = this.HasMore;
        MaximumBytes = this.MaximumBytes;
        ReadOnly = this.ReadOnly;
    }

    /// <summary>
    /// Defaults to an empty array rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Categories { get; init; } = Array.Empty<string>();
}
