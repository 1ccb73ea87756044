using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Tools;

namespace RalroRen.Web.Database;

// The other version's cron loop (database-held cron sources, module cron results, planner owner):
// kept out of the build; this version's loop runs the Cron lifecycle event (DatabaseSession.SourceCron).
public sealed partial class DatabaseSession : IAsyncDisposable
{
	void StartSourceCron(ApplicationLoginResult identity)
	{
		// Any earlier loop is cancelled first, so a session never runs two cron loops at once.
		StopSourceCron();
		// Only an explicit false turns the loop off; a missing setting or missing configuration
		// leaves it enabled.
		if(_schemaConfiguration?.GetValue<bool>("ModuleCronEnabled",true)==false)return;
		var connection=_connectionInfo;
		var legacyReady=_lifecycleReady && connection is not null && LifecycleTargetAllowed(connection,null);
		var connectionGeneration=_connectionInfo?.ConnectedAt;
		// The planner owner exists only for role 0 with a legacy-ready connection; it pins the
		// connection generation captured now, so a reconnect during the loop does not silently
		// adopt the new connection.
		var plannerOwner=legacyReady && connectionGeneration is {} ownerGeneration && identity.User.Role==0 && SourcePlannerCronAvailable()
			? new FormSessionScope(ownerGeneration,identity.User.Id,identity.Branch?.Id,identity.LoggedInAt,"02_zaplanowane_zadania_valvonia","dk_planner:default","0")
			: null;
		var bioSysOwner=connection is not null && identity.User.Role==0 && BioSysProgramEnabled() && ConfiguredBioSys()?.Matches(connection) is true
			? new FormSessionScope(connection.ConnectedAt,identity.User.Id,identity.Branch?.Id,identity.LoggedInAt,BioSysModule,BioSysForm,"0")
			: null;
		// With neither owner available, no loop and no cancellation source are created.
		if(!legacyReady && bioSysOwner is null)return;
		var cancellation=new CancellationTokenSource();
		_cronCancellation=cancellation;_cronState="waiting";
		_cronTask=Task.Run(async()=>
		{
			while(!cancellation.IsCancellationRequested)
			{
				// Cancellation during the one-minute wait ends the loop; cancellation inside a
				// running tick is left to the handlers below and the loop condition.
				try{await Task.Delay(TimeSpan.FromMinutes(1),cancellation.Token);}
				catch(TaskCanceledException){return;}
				try
				{
					// Without a legacy-ready connection the tick yields an empty committed result,
					// so only the BioSys ownership path can still act through the loop.
					var result=legacyReady? await _startup.ExecuteCronAsync(async fileName=>
					{
						var read=await ReadAuthoritativeEventCodeAsync($"dk_eventcode_programowanie_zadan:{Path.GetFileNameWithoutExtension(fileName)}",cancellation.Token);
						// The cron body is accepted only when its UTF-8 SHA-256, as lowercase hex,
						// equals the hash stored with it; a null text or any mismatch fails the
						// tick with 409 instead of running stale or partial source.
						var text=read.Text;if(text is null||read.ContentSha256!=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant())throw new ApiException(409,"source_cron_read_failed","Nie można odczytać aktualnego źródła bazy.");
						return text;
					},connectionGeneration,cancellation.Token,identity.User.Role,identity.User.Id,identity.Branch?.Id,move=>_applicationSession.CurrentMoveNumber()==move.ToString(CultureInfo.InvariantCulture),plannerOwner,owner=>bioSysOwner!=null&&owner.Equals(_connectionInfo?.ConnectedAt),_=>_fiscalVerification?.RegisterRemainingDays()is int remaining&&remaining>=0?new LicenseQuota(remaining,false):null, _cronToastId):new ModuleCronResult(true,0,0,0,[]);
					PublishCronToasts(result.Messages,result.Committed);
					_cronState="completed";
				}
				catch(ModuleLifecycleException l)when(l.Code=="source_cron_busy"){_cronState="waiting";}
				catch(ApiException e)when(e.ErrorId!=null){_cronState="failed";}
				catch(PascalException p){_cronState="failed";PublishCronToasts(p.Messages,false);}
				catch(Exception e)when(e is InvalidOperationException or IOException or MySqlConnector.MySqlException or OdbcException or FbException or System.Xml.XmlException or FormatException or ArgumentException or UnauthorizedAccessException){_cronState="failed";}
				catch(System.Security.Cryptography.CryptographicException){_cronState="failed";}
				finally{ModuleLifecycle.ClearDatabase();}
			}
		});
	}
}
