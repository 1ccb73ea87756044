/*
 * Enumerates module lifecycle events, from opening and closing a database through backup, cron,
 * refresh, maintenance and exceptions.
 */
namespace RalroRen.Web.Modules;

public enum ModuleLifecycleEvent
{
    CanOpenDatabase,
    BeforeOpenDatabase,
    OpenDatabase,
    CloseDatabase,
    BeforeBackup,
    Cron,
    ButtonRefresh,
    QuickMaintenance,
    MaintenanceSave,
    OnException
}
