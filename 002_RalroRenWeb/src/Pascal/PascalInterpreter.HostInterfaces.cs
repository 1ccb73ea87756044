/*
 * Internal host interfaces for the Pascal interpreter: a closable collector, and file operations
 * that each take the execution context with the path.
 */
namespace RalroRen.Web.Pascal;

internal interface IPascalThreadCollector { void Close(); }

internal interface IPascalOperationFiles
{
    bool Exists(PascalExecutionContext context, string path);
    byte[] Read(PascalExecutionContext context, string path);
    bool Delete(PascalExecutionContext context, string path);
    object? Write(PascalExecutionContext context, string path, byte[] bytes);
}
