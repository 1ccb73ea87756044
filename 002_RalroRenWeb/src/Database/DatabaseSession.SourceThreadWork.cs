/*
 * Declares private nested types for the database session. One is a mutable holder for a single
 * background Pascal call; the others are small immutable records for a finished source thread, a
 * monitor grant, a task reminder rule and a thumbnail grant.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using RalroRen.Web.Attachments;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using MimeKit;
using MySqlConnector;
using ZXing;
using ZXingFormat = ZXing.BarcodeFormat;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed partial record StoredTemplate;

    /// <summary>
    /// Only the five constructor arguments come from outside; every other field starts from its
    /// initializer and changes later.
    /// </summary>
    private sealed class SourceThreadWork
    {
        internal readonly SourceThreadCollector Collector;
        internal readonly SourceThreadRequest Request;
        internal readonly PascalRuntime Runtime;
        internal readonly PascalBackgroundCall Plan;
        internal readonly CancellationToken Epoch;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Completed from running inline on
        /// whichever thread completes it.
        /// </summary>
        internal readonly TaskCompletionSource Completed=new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Every new instance starts with the state string "reserved".
        /// </summary>
        internal string State="reserved";
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, which suits a compact identifier.
        /// </summary>
        internal readonly string Id=Guid.NewGuid().ToString("N");
        /// <summary>
        /// This source is not linked to Epoch, so cancelling one does not cancel the other.
        /// </summary>
        internal readonly CancellationTokenSource Cancellation=new();
        internal ModuleLifecycleProgress? Progress;
        internal long ProgressSignalAt;
        internal int ProgressVersion;
        internal int ProgressSignaledVersion;
        internal readonly List<PascalMessage> Messages=new();
        internal bool ProgressSignalPending;
        public SourceThreadWork(SourceThreadCollector collector,SourceThreadRequest request,PascalRuntime runtime,PascalBackgroundCall plan,CancellationToken epoch)
        {
            Collector=collector;
            Request=request;
            Runtime=runtime;
            Plan=plan;
            Epoch=epoch;
        }
    }
    /// <summary>
    /// As a positional record, it compares by value across owner, item and timestamp.
    /// </summary>
    private sealed record SourceThreadFinished(SourceThreadOwner Owner,SourceThreadStatusItem Item,DateTimeOffset At);

    private sealed record MonitorGrant(ConnectionInfo Connection,ApplicationLoginResult Identity,LegacyApplicationLease Lease,string ConnectionString);

    private sealed record TaskReminderRule(long Id,int Days,int Direction,string Field);
    private sealed partial record ThumbnailGrant(
        AttachmentScope Scope,
        string Table,
        string Owner,
        string GalleryId,
        string Folder,
        DateTimeOffset Expires,
        IReadOnlyList<NavigationCondition> Conditions);

}
