/*
 * Nested helper classes carry the state that asynchronous Pascal host calls need to run external
 * effects: FTP upload, driver-license lookup, AI query, plain HTTP, attachment delete and copy,
 * and receiving a file for import. Most of them pass a kind label, a fingerprint, a position and a
 * parameterless delegate to HttpEffects.SendExternal, and the delegate does the real I/O. The
 * helpers keep an owner reference back to the object that created them, and they reach the host,
 * its cancellation token and tef's message list through that chain.
 */
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Security.Cryptography;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject {
   private sealed partial class FtpSendRequest {
      /// <summary>
      /// Opens the input, rejects files over the limit and hashes the content. The hash becomes
      /// part of the effect fingerprint, so the same call with different file content gets a
      /// different fingerprint.
      /// </summary>
      internal async ValueTask<object?> SendToFtpAsync() {
         FtpUpload upload = new FtpUpload();
         upload.owner = this;
         upload.input = SourceFtpClient.Input(this.owner.host.tef, this.call.File, this.owner.host.ReadInputFile, this.owner.host.Cancellation).Invoke();
         using (upload.input) {
            // 268435456 is 256 × 1024 × 1024 bytes, which matches the 256 MB in the message.
            if (upload.input.Length > 268435456L) {
               throw SourceFtpClient.Failure("size", "SendToFTP: plik przekracza limit 256 MB.");
            }

            byte[] hash = await SHA256.HashDataAsync(upload.input, this.owner.host.Cancellation);
            string digest = Convert.ToHexString(hash);
            // Hashing reads the stream to its end, so the stream is rewound here to let the upload
            // delegate read it from the start.
            upload.input.Position = 0L;
            // For example, a call fingerprint "abc" becomes "abc:" followed by the 64 uppercase
            // hex characters of the SHA-256 digest.
            string fingerprint = string.Concat(this.call.Fingerprint, ":", digest);
            SourceHttpClient.Reply reply = await this.owner.host.HttpEffects.SendExternal("ftp", fingerprint, this.position, upload.SendAsync, this.owner.host.Cancellation);
            // The ordinal string comparison means only the exact text "true" gives true; "True" or
            // "" give false.
            return reply.Text == "true";
         }
      }
   }

   /// <summary>
   /// Holds the opened stream so SendAsync can be passed as a parameterless delegate. ReadInput
   /// returns that same stream, which the using block in SendToFtpAsync disposes after the send
   /// completes.
   /// </summary>
   private sealed class FtpUpload {
      public Stream input;
      public PascalDatabaseHost.FtpSendRequest owner;
      public FtpUpload() {
      }

      internal Task<SourceHttpClient.Reply> SendAsync() => this.owner.owner.host.Ftp.Send(this.owner.call, this.ReadInput, this.owner.owner.host.Cancellation);
      internal Stream ReadInput() => this.input;

   }

   private sealed class DriverLicenseRequest {
      public SourceHttpClient.Call call;
      public int position;
      public PascalDatabaseHost.HostInvocation owner;
      public DriverLicenseRequest() {
      }

      /// <summary>
      /// The raw reply is not returned directly, because SendAsync replaces it with the parsed text
      /// before the effect layer sees it.
      /// </summary>
      internal async ValueTask<object?> RunAsync() {
         SourceHttpClient.Reply reply = await this.owner.host.HttpEffects.SendExternal("driver-license", this.call.Fingerprint, this.position, this.SendAsync, this.owner.host.Cancellation);
         return reply.Text;
      }

      internal async Task<SourceHttpClient.Reply> SendAsync() {
         SourceHttpClient.Reply reply = await this.owner.host.Http.Send(this.call, this.owner.host.Cancellation);
         // The warning is set to null, so any warning on the raw HTTP reply is dropped.
         return new SourceHttpClient.Reply(SourceDriverLicenseClient.Read(reply), (string?)null);
      }
   }

   private sealed class AskAiRequest {
      public int position;
      public PascalDatabaseHost.HostInvocation owner;
      public AskAiRequest() {
      }

      internal async ValueTask<object?> RunAsync() {
         AskAiSend send = new AskAiSend();
         send.owner = this;
         // The prepared request supplies the fingerprint for the effect, and its Streaming and
         // Protocol values are used again below to parse the reply.
         send.request = await SourceAiClient.PrepareAsync(this.owner.host._sourceConfiguration, this.owner.args, this.owner.host.Cancellation);
         SourceHttpClient.Reply reply = await this.owner.host.HttpEffects.SendExternal("ask-ai", send.request.Fingerprint, this.position, send.SendAsync, this.owner.host.Cancellation);
         return SourceAiClient.Read(reply, send.request.Streaming, send.request.Protocol);
      }
   }

   private sealed class AskAiSend {
      public SourceAiClient.Prepared request;
      public PascalDatabaseHost.AskAiRequest owner;
      public AskAiSend() {
      }

      /// <summary>
      /// Passes an explicit 120-second timeout to Http.Send.
      /// </summary>
      internal Task<SourceHttpClient.Reply> SendAsync() => this.owner.owner.host.Http.Send(this.request.Call, this.owner.owner.host.Cancellation, TimeSpan.FromSeconds(120L));
   }

   private sealed class HttpCall {
      public SourceHttpClient.Call call;
      public int position;
      public PascalDatabaseHost.HostInvocation owner;
      public HttpCall() {
      }

      /// <summary>
      /// Sends directly through Http with the caller's token, not through HttpEffects. Any reported
      /// problem becomes an ApiException marked as a user notice.
      /// </summary>
      internal async Task NotifyAsync(CancellationToken token) {
         SourceHttpClient.Reply reply = await this.owner.host.Http.Send(this.call, token);
         string? warning = reply.Warning;
         if (warning != null) {
            throw new ApiException(502, "ksef_gateway_notification_unconfirmed", $"Dane zapisano w bramce KSeF. API nie potwierdziło zlecenia. {warning}"){
               IsUserNotice = true
            };
         }

         // A reply containing "(0x83)" or "(0x86)", matched case-insensitively, is reported as the
         // version-rejected notice with status 409.
         if (reply.Text.Contains("(0x83)", StringComparison.OrdinalIgnoreCase) || reply.Text.Contains("(0x86)", StringComparison.OrdinalIgnoreCase)) {
            throw new ApiException(409, "ksef_gateway_notification_unconfirmed", "Dane zapisano w bramce KSeF. Bramka odrzuciła wersję programu. Zaktualizuj Meteoryt Desktop i sprawdź status faktury."){
               IsUserNotice = true
            };
         }
      }

      /// <summary>
      /// Unlike NotifyAsync, a warning here does not throw. It is added to tef's messages as "name:
      /// warning", and the reply text is still returned.
      /// </summary>
      internal async ValueTask<object?> RunAsync() {
         SourceHttpClient.Reply reply = await this.owner.host.HttpEffects.Send(this.owner.host.Http, this.call, this.position, this.owner.host.Cancellation);
         string? warning = reply.Warning;
         if (warning != null) {
            this.owner.host.tef.Messages.Add(new PascalMessage("warning", $"{this.owner.name}: {warning}", (string?)null, (string?)null));
         }

         return reply.Text;
      }
   }

   private sealed class AttachmentDelete {
      public SourceLocalAttachment plan;
      public PascalDatabaseHost.AttachmentDeleteRequest owner;
      public AttachmentDelete() {
      }

      internal async Task<SourceHttpClient.Reply> DeleteAsync() {
         // Awaiting a completed task makes the method async, so the exceptions thrown below are
         // placed in the returned task rather than thrown when the delegate is called.
         await Task.CompletedTask;
         this.owner.operation.RequireDeleteActive();
         this.owner.owner.host.Cancellation.ThrowIfCancellationRequested();
         bool b;
         string? c = this.plan?.Path;
         // b is true only when a path exists and the delete fails. A null plan or a null path
         // gives no warning.
         b = c != null && !AttachmentLocal.TryDeleteFile(c, this.owner.owner.host.Cancellation);
         return new SourceHttpClient.Reply("", b ? "Nie usunięto pliku załącznika. Sprawdź dostęp do katalogu, uprawnienia i blokadę pliku." : null);
      }
   }

   private sealed class AttachmentCopyRequest {
      public (string Id, string Directory) call;
      public SourceAttachmentOperation operation;
      public PascalDatabaseHost.HostInvocation owner;
      public AttachmentCopyRequest() {
      }

      internal async ValueTask<object?> RunAsync() {
         AttachmentCopyWrite write = new AttachmentCopyWrite();
         write.owner = this;
         this.owner.host.Cancellation.ThrowIfCancellationRequested();
         // For example, "-5" and "0" are treated as missing and are never read, but "00" passes
         // through to Read.
         if (this.call.Id.StartsWith('-') || this.call.Id == "0") {
            this.owner.host.tef.Messages.Add(new PascalMessage("warning", "Brak załącznika o wskazanym identyfikatorze.", (string?)null, (string?)null));
            return 0.0m;
         }

         try {
            write.file = await this.operation.Read(this.call.Id, this.owner.host.Cancellation);
         }
         catch (ApiException error) when (error.Code == "attachment_missing") {
            this.owner.host.tef.Messages.Add(new PascalMessage("warning", "Brak dostępnego załącznika o wskazanym identyfikatorze.", (string?)null, (string?)null));
            return 0.0m;
         }

         // Rechecks that the operation is still active after the awaited read.
         this.operation.RequireActive();
         // 20971520 is 20 × 1024 × 1024 bytes.
         if (write.file.Bytes.Length > 20971520L) {
            throw new ApiException(413, "attachment_size", "Załącznik przekracza limit 20 MB.");
         }

         write.target = SourceAttachmentCopy.Destination(this.call.Directory, write.file.FileName, this.owner.host.Cancellation);
         string fingerprint = SourceAttachmentCopy.Fingerprint(this.call.Id, write.target, write.file);
         // The position is taken from tef.SourceHttpPosition and then advances it, whereas the
         // other requests receive their position in a field.
         int position = this.owner.host.tef.SourceHttpPosition++;
         // The reply is ignored; every path that does not throw returns 0.
         await this.owner.host.HttpEffects.SendExternal("attachment-copy", fingerprint, position, write.WriteAsync, this.owner.host.Cancellation);
         return 0.0m;
      }
   }

   private sealed class AttachmentCopyWrite {
      public AttachmentDownload file;
      public string? target;
      public PascalDatabaseHost.AttachmentCopyRequest owner;
      public AttachmentCopyWrite() {
      }

      internal async Task<SourceHttpClient.Reply> WriteAsync() {
         await Task.CompletedTask;
         // RequireActive is passed as a callback to WriteBytes. A false result becomes a 422
         // error.
         if (!SourceLocalFileCopy.WriteBytes(this.file.Bytes, this.target, this.owner.owner.host.Cancellation, this.owner.operation.RequireActive)) {
            throw new ApiException(422, "attachment_copy_failed", "Nie można skopiować załącznika do wybranego katalogu. Sprawdź uprawnienia i blokadę pliku.");
         }

         return new SourceHttpClient.Reply("", (string?)null);
      }
   }

   private sealed class EridaImportRequest {
      public int position;
      public PascalDatabaseHost.HostInvocation owner;
      public EridaImportRequest() {
      }
   }

   private sealed class EridaImportReceive {
      public SourceHttpEffects effects;
      public SourceEridaImportClient.Call call;
      public PascalDatabaseHost.EridaImportRequest owner;
      public EridaImportReceive() {
      }

      internal Task<SourceHttpClient.Reply> ReceiveAsync() {
         // Removes the entry for call.File from effects.ReceivedFiles before the receive starts.
         this.effects.ReceivedFiles.Delete(this.owner.owner.host.tef, this.call.File);
         return this.owner.owner.host.EridaImport.Receive(this.call, this.owner.owner.host.Cancellation);
      }
   }

   private sealed partial class CapturedError {
      public ApiException error;
   }
}
