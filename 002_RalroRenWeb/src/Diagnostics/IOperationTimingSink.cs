/*
 * Declares a sink that accepts timing entries and reports through Enabled whether it is active.
 */
namespace RalroRen.Web.Diagnostics;

public interface IOperationTimingSink
{
    bool Enabled { get; }
    void Record(TimingEntry entry);
}
