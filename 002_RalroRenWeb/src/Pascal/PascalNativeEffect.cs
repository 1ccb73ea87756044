/*
 * Flags that classify what a native Pascal function may touch. Bits combine, so DatabaseRead |
 * DatabaseWrite is 384, and Unknown (0) means no flag is set.
 */
namespace RalroRen.Web.Pascal;

[Flags]
public enum PascalNativeEffect
{
    Unknown = 0,
    Pure = 1 << 0,
    ContextRead = 1 << 1,
    SelectionRead = 1 << 2,
    Message = 1 << 3,
    Input = 1 << 4,
    SettingsDialog = 1 << 5,
    ReferenceImport = 1 << 6,
    DatabaseRead = 1 << 7,
    DatabaseWrite = 1 << 8,
    RecordDialog = 1 << 9,
    Print = 1 << 10,
    File = 1 << 11,
    Network = 1 << 12,
    LocalState = 1 << 13
}
