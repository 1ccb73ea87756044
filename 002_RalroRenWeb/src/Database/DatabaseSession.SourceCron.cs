/*
 * Runs a background loop for each logged-in session that wakes every minute. Each pass runs the
 * Cron lifecycle script under `_gate`, the BioSys read, or both. It also keeps a short queue of
 * expiring toasts, runs the CloseDatabase lifecycle with a clamped timeout when a session closes,
 * and runs the BeforeBackup lifecycle before a backup. Several list, settings and mail-contact
 * operations are wrapped in license, permission and identity checks inside transactions.
 * `StartSourceCron` and `CloseActiveSessionAsync` call `StopSourceCron` first, so
 * `_cronCancellation`, `_cronState` and `_cronToasts` only ever track the newest loop.
 */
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

public sealed partial class DatabaseSession : IAsyncDisposable
{
	/// <summary>
	/// Blocks on the async table check and turns an ApiException into a PascalRuntimeException. The
	/// new exception carries one diagnostic with the same code at position 0,0 and keeps the
	/// original as the inner exception, so script code sees a Pascal runtime error.
	/// </summary>
	void RequireLifecycleTable(string table,CancellationToken ct)
	{
		try{RequireTableAllowedAsync(table,ct,true).GetAwaiter().GetResult();}
		catch(ApiException exception)
		{throw new PascalRuntimeException([new PascalDiagnostic(exception.Code,"Bieżące uprawnienia programu lub modułu nie pozwalają na operację źródłowego skryptu.",0,0)],exception);}
	}

	void StartSourceCron(ApplicationLoginResult identity)
	{
		// Cancels any earlier loop before starting, so two loops never share `_cronToasts` or
		// overwrite each other's state.
		StopSourceCron();
		// Only an explicit false disables the loop; a missing key or a null configuration leaves
		// it enabled.
		if(_schemaConfiguration?.GetValue<bool>("ModuleCronEnabled",true)==false)return;
		var connection=_connectionInfo;
		// Computed once at start, so permission or connection changes made later are not seen
		// until the loop is restarted.
		var legacyReady=_lifecycleReady && connection is not null && LifecycleTargetAllowed(connection,null);
		// A BioSys owner exists only for role 0 users on the configured connection; its scope is
		// pinned to the connection and login timestamps captured here.
		var bioSysOwner=connection is not null && identity.User.Role==0 && BioSysProgramEnabled() && ConfiguredBioSys()?.Matches(connection) is true
			? new FormSessionScope(connection.ConnectedAt,identity.User.Id,identity.Branch?.Id,identity.LoggedInAt,BioSysModule,BioSysForm,"0")
			: null;
		// With neither path available, no loop starts and the state stays "stopped" from the call
		// above.
		if(!legacyReady && bioSysOwner is null)return;
		var cancellation=new CancellationTokenSource();
		_cronCancellation=cancellation;_cronState="waiting";
		_cronTask=Task.Run(async()=>
		{
			while(!cancellation.IsCancellationRequested)
			{
				// The first tick runs one minute after start, not immediately; cancelling during
				// the delay ends the task quietly.
				try{await Task.Delay(TimeSpan.FromMinutes(1),cancellation.Token);}
				catch(TaskCanceledException){return;}
				// ApiException, PascalRuntimeException, InvalidOperationException, IOException and
				// the three provider exceptions only set the state to "failed", and the loop tries
				// again next minute. Any other exception ends the background task.
				try
				{
					// cron.pas runs as the Cron lifecycle event under the session gate and publishes
					// its own toasts; without a legacy-ready connection only the BioSys read runs,
					// marked as source-requested when the cron script asked for it.
					var requested=false;
					if(legacyReady)
					{
						// The gate is held only for the Cron lifecycle and is released before the
						// BioSys read.
						await _gate.WaitAsync(cancellation.Token);
						try{requested=(await ExecuteLifecycleAsync(ModuleLifecycleEvent.Cron,identity,cancellation.Token)).BioSysRequested;}
						finally{_gate.Release();}
					}
					if(bioSysOwner is not null)await TryRunSourceBioSysCronTickAsync(bioSysOwner,cancellation,requested);
					// Set after every successful tick, so a later success replaces an earlier
					// "failed".
					_cronState="completed";
				}
				catch(OperationCanceledException)when(cancellation.IsCancellationRequested){return;}
				catch(Exception e)when(e is ApiException or PascalRuntimeException or InvalidOperationException or IOException or MySqlConnector.MySqlException or OdbcException or FbException){_cronState="failed";}
			}
		});
	}
	/// <summary>
	/// Only signals cancellation; it neither waits for the running task nor disposes the token
	/// source. Clearing the toasts here drops messages from the old session.
	/// </summary>
	void StopSourceCron()
	{
		var cancellation=_cronCancellation;
		_cronCancellation=null;
		if(cancellation!=null)try{cancellation.Cancel();}catch(ObjectDisposedException){}
		_cronState="stopped";
		_cronToasts.Clear();
	}
	/// <summary>
	/// Keeps toasts with non-blank text. Uncommitted runs pass only developer-only messages. Only
	/// the last 8 qualifying messages are used, and the queue never exceeds 8, dropping the oldest.
	/// Example: with 5 queued and 10 qualifying, 8 are added and 5 old ones are dequeued. Every
	/// toast from one call shares the same expiry, 20 seconds after the call.
	/// </summary>
	void PublishCronToasts(IReadOnlyList<PascalMessage> messages,bool committed)
	{
		var expires=Environment.TickCount64+20000;
		foreach(var message in messages.Where(m=>m.Kind=="toast"&&(committed||m.DeveloperOnly)&&!string.IsNullOrWhiteSpace(m.Text)).TakeLast(8))
		{
			if(_cronToasts.Count==8)_cronToasts.Dequeue();
			_cronToasts.Enqueue((expires,new SourceCronToast(++_cronToastId,message with{Text=ThreadText(message.Text),Title=message.Title==null?null:ThreadText(message.Title)})));
		}
	}
	/// <summary>
	/// Pruning only from the front works because expiries are enqueued in non-decreasing order from
	/// the monotonic tick counter. While logged out or reconnecting the result is empty, but the
	/// queue itself is kept.
	/// </summary>
	IReadOnlyList<SourceCronToast> SnapshotCronToasts()
	{
		var now=Environment.TickCount64;
		while(_cronToasts.TryPeek(out var first)&&first.Expires<=now)_cronToasts.Dequeue();
		return _applicationSession is null||_reconnecting?[]:_cronToasts.Select(item=>item.Toast).ToArray();
	}
	async Task CloseActiveSessionAsync()
	{
		StopSourceCron();
		try
		{
			// Skips the close script while reconnecting or when there is no session or startup,
			// but the session is still cleared.
			if(!_reconnecting&&_applicationSession is {} session&&_startup is not null)
			{
				var configured=_schemaConfiguration?.GetValue("ModuleLifecycleCloseTimeoutSeconds",300)??300;
				// Example: a configured 1000 becomes 600, while a configured 5 is raised to
				// CommandTimeoutSeconds.
				var timeoutSeconds=Math.Clamp(configured,CommandTimeoutSeconds,600);
				using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
				await ExecuteLifecycleAsync(ModuleLifecycleEvent.CloseDatabase,session,timeout.Token,["1","",""]);
			}
		}
		finally
		{
			// Runs even when the close script throws or times out, so the session is always
			// cleared.
			await ClearSessionAsync();
		}
	}
	internal async Task PrepareSourceBackupAsync(CancellationToken ct)
	{
		// Returns without doing anything when not logged in, not connected, or when the lifecycle
		// target is not allowed.
		if(_applicationSession is not {} session||_connectionInfo is not {} info||!LifecycleTargetAllowed(info,null))return;
		var execution=await ExecuteLifecycleAsync(ModuleLifecycleEvent.BeforeBackup,session,ct,[0]);
		// An incomplete run aborts the backup with 409 and points to the logged error id.
		if(!execution.Completed)throw new ApiException(409,"source_beforebackup_failed","Pascal przygotowania kopii nie zakończył się poprawnie. Szczegóły są w errors: "+execution.ErrorId);
	}
	/// <summary>
	/// Reads the user's `status` from dk_users, accepting only values 0 through 9, and returns it
	/// as the role. When a `visdel` column exists, rows with a positive value are excluded. Integer
	/// `id` and `status` columns are required. LIMIT 2 lets a duplicate id be detected as an
	/// unsupported schema. With `lockForCommit`, the row is share-locked until the transaction
	/// ends.
	/// </summary>
	async Task<int> RequireCurrentApplicationUserAsync(System.Data.Common.DbConnection c,System.Data.Common.DbTransaction? tx,string database,string id,CancellationToken ct,bool lockForCommit=false)
	{
		var schema=await ReadUtilityColumnsAsync(c,tx,database,"dk_users",ct);
		if(!schema.TryGetValue("id",out var idColumn)||!IntegerType(idColumn.Type)||!schema.TryGetValue("status",out var status)||!IntegerType(status.Type))throw UtilitySchemaUnsupported();
		var active="";
		if(schema.TryGetValue("visdel",out var visible))
		{
			if(!IntegerType(visible.Type))throw UtilitySchemaUnsupported();
			active=$" AND ({QuoteIdentifier(visible.Name)}<=0 OR {QuoteIdentifier(visible.Name)} IS NULL)";
		}
		await using var command=CreateCommand(c,tx,$"SELECT {QuoteIdentifier(status.Name)} FROM {Qualified(database,"dk_users")} WHERE {QuoteIdentifier(idColumn.Name)}=@uid AND {QuoteIdentifier(status.Name)}>=0 AND {QuoteIdentifier(status.Name)}<10{active} LIMIT 2"+(lockForCommit?" LOCK IN SHARE MODE":""));BusinessDb.AddWithValue(command.Parameters,"@uid",id);
		await using var reader=await command.ExecuteReaderAsync(ct);
		if(!await reader.ReadAsync(ct))throw new ApiException(403,"application_user_inactive","Bieżący użytkownik został usunięty lub zablokowany.");
		var role=Convert.ToInt32(reader.GetValue(0),CultureInfo.InvariantCulture);
		if(await reader.ReadAsync(ct))throw UtilitySchemaUnsupported();
		// A database role of 0 for a session cached with a non-zero role forces a new login.
		// Example: cached role 3, stored status 0, so this throws.
		if(role==0&&_applicationSession is {User.Role:not null and not 0}current&&current.User.Id==id)throw new ApiException(403,"application_role_changed","Grupa bieżącego użytkownika zmieniła się. Zaloguj się ponownie.");
		return role;
	}
	/// <summary>
	/// Applies the reference currency data in one serializable transaction. The lease, identity,
	/// module access and license are checked before the apply and again after it. After the apply,
	/// every table and module recorded in `_moduleTablesChecked` and `_moduleNamesChecked` is also
	/// rechecked. `current()` is tested again just before commit, so a change to the import source
	/// made during the apply aborts it.
	/// </summary>
	async Task ApplyLifecycleReferenceAsync(System.Data.Common.DbConnection connection,ConnectionInfo info,ReferenceCurrencyPlan plan,ReferenceCurrencyDownload downloaded,Func<bool> current,CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();if(!current())throw new ApiException(409,"lifecycle_settings_source","Zmieniono źródła lub właściciela wewnętrznego importu.");
		RequireWritePermission(_schemaConfiguration,info,true);
		await using var tx=await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
		try{
			await ValidateApplicationLeaseAsync(connection,tx,ct);
			var identity=_applicationSession??throw new ApiException(409,"lifecycle_reference_identity","Wygasła wewnętrzna tożsamość logowania.");
			await RequireBusinessReadIdentityAsync(connection,tx,info.Database,identity.User.Id,ct,false);
			await RefreshModuleAccess(connection,tx,info.Database,identity.User.Id,ct,true);
			if(_licenses is not null)await _licenses.RequireWriteAsync(ct);
			await ApplyReferenceCurrenciesCoreAsync(connection,tx,info,plan,downloaded.Snapshot,ct,current);
			await ValidateApplicationLeaseAsync(connection,tx,ct);
			await RequireBusinessReadIdentityAsync(connection,tx,info.Database,identity.User.Id,ct,true);
			await RefreshModuleAccess(connection,tx,info.Database,identity.User.Id,ct,true);
			foreach(var table in _moduleTablesChecked)await RequireTableAllowedAsync(table,ct,true);
			foreach(var module in _moduleNamesChecked)_moduleAccess.RequireModule(module);
			if(_licenses is not null)await _licenses.RequireWriteAsync(ct);
			if(!current())throw new ApiException(409,"lifecycle_settings_source","Źródła lub właściciel importu zmieniły się przed zatwierdzeniem.");
			await tx.CommitAsync(ct);
		}catch{
			// Rollback uses CancellationToken.None so a cancelled request still rolls back; a
			// MySqlException during rollback is swallowed so the original exception propagates.
			try{await tx.RollbackAsync(CancellationToken.None);}catch(MySqlConnector.MySqlException){}
			throw;
		}
	}
	/// <summary>
	/// Passing null clears the registered callback.
	/// </summary>
	public void RegisterLifecycleSettings(Func<string,CancellationToken,Task>? settings)=>_lifecycleSettings=settings;
	/// <summary>
	/// Checks run in order: license present and readable, navigation conditions, table permission,
	/// then that the table exists in the catalog that was read.
	/// </summary>
	async Task RequireListAccessAsync(NavigationItem definition,IReadOnlyList<TableInfo>tables,NavigationPermissionContext permissions,CancellationToken ct)
	{
		if(_licenses is null)throw new ApiException(403,"license_required","Nie potwierdzono licencji programu.");
		var license=await _licenses.StatusAsync(ct,false);
		var rejection=NavigationConditions.Rejection(definition.Conditions,license,permissions);
		if(!definition.Supported||rejection is not null)throw new ApiException(422,"navigation_item_unsupported",definition.UnsupportedReason??rejection);
		await RequireTableAllowedAsync(definition.Table,ct,true);
		if(!tables.Any(table=>table.Name==definition.Table))throw new ApiException(404,"navigation_table_missing","Baza nie zawiera tabeli wskazanej przez źródłowe menu.");
	}
	internal Task<T> ListMaintenanceAsync<T>(IConfiguration configuration,NavigationItem definition,Func<DbConnection,DbTransaction,ConnectionInfo,ApplicationLoginResult,CancellationToken,Task<T>> operation,Func<bool>commitWhen,CancellationToken ct,bool globalRefresh=false)=>MutateAsync(
		configuration,
		async(connection,transaction,info,token)=>
		{
			var application=_applicationSession??throw new ApiException(401,"navigation_login_required","Zaloguj się do aplikacji, aby otworzyć moduł.");
			var tables=await ReadChildCatalogAsync(connection,transaction,info.Database,definition.Conditions,[definition.Table],token);
			var permissions=await ReadNavigationPermissionContextAsync(connection,transaction,info.Database,tables,application.User.Id,token,definition.Conditions,definition.Table);
			// A global refresh needs an unrestricted profile: any branch restriction, or any
			// hidden module, menu or menu entry for this item, rejects it.
			if(globalRefresh && (permissions.BranchRestricted||permissions.BranchLimitedProfile||permissions.ModuleAccess.HiddenModules.Contains(definition.Module)||permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(definition.Module,definition.Menu))||permissions.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(definition.Module,definition.Menu,definition.Name))))throw new ApiException(403,"list_refresh_write_required","Bieżący profil nie ma dostępu do pełnego zakresu przeliczenia tej listy.");
			await RequireListAccessAsync(definition,tables,permissions,token);
			return await operation(connection,transaction,info,application,token);
		},true,ct,IsolationLevel.Serializable,commitWhen:commitWhen);
	/// <summary>
	/// Authorization is delegated to AuthorizedListScriptAsync; unlike maintenance, this defaults
	/// to ReadCommitted.
	/// </summary>
	internal Task<T> ListScriptOperationAsync<T>(IConfiguration configuration,NavigationItem list,NavigationContextAction action,IReadOnlyList<string> ids,IReadOnlyDictionary<string,NavigationPanelValue> panels,FormSessionScope expected,Func<DbConnection,DbTransaction,ConnectionInfo,FormSessionScope,CancellationToken,Task<T>> execute,CancellationToken ct,bool deletion=false,bool inlineEditing=false,IsolationLevel isolationLevel=IsolationLevel.ReadCommitted,Action? afterCommit=null,Action<SourceGroupState,IReadOnlyList<string>>? groupSelection=null,Action<NavigationItem,IReadOnlySet<string>>? cellColumns=null,bool nativeReferenceEntry=false,Func<IDisposable>? prepareCommit=null,Action<Func<string,Task>>? firstRowAuthorization=null,Action<string>? deleteOwner=null)=>MutateAsync(
		configuration,
		(connection,transaction,info,token)=>AuthorizedListScriptAsync(connection,transaction,info,list,action,ids,panels,expected,execute,token,deletion,inlineEditing,groupSelection,cellColumns,nativeReferenceEntry,firstRowAuthorization,deleteOwner),
		true,ct,isolationLevel,afterCommit:afterCommit,prepareCommit:prepareCommit);
	internal async Task<T> ConfigureLocalFoldersAsync<T>(Func<Task<T>> save,CancellationToken ct)
	{
		await _gate.WaitAsync(ct);
		try
		{
			// Without a connection or login there is nothing to authorize, so the save runs
			// directly while the gate is held.
			if(_connectionInfo is null||_applicationSession is null)return await save();
		}
		finally
		{
			_gate.Release();
		}
		return await ReadAsync<T>(async(c,tx,info,token)=>
		{
			if(_applicationSession is {} session)
			{
				var context=new PascalExecutionContext(new Dictionary<string,string>(),"0","","Settings"){LoginIdentity=new PascalLoginIdentity(session.User.Id,session.Branch?.Id)};
				// Fails before saving when the logged-in user lacks settings access.
				new PascalDatabaseHost(c,tx,info,context,false,token,null,null,null).RequireSettingsAccess();
			}
			return await save();
		},ct,false);
	}
	/// <summary>The quoted column when the table has it, otherwise SQL NULL.</summary>
	private static string OptionalColumnSql(Dictionary<string,UtilityColumn> schema,string name)=>schema.TryGetValue(name,out var column)?QuoteIdentifier(column.Name):"NULL";
	internal Task<IReadOnlyList<MailContactChoice>> FindMailContactsAsync(XmlForm form,FormSessionScope scope,string email,CancellationToken ct,string? id=null)=>QueryAsync<IReadOnlyList<MailContactChoice>>(
		async(c,tx,info,token)=>
		{
			await RequireFormScopeAsync(c,tx,info,form.Module,form.Key,"0",scope,token);
			RequireTableReadAccess(form.Table);
			var schema=await WorkspaceSchema(c,tx,info,form.Table,["id","email","nazwa","row_status"],token,false);
			await using var command=Command(c,tx,"SELECT id,CONCAT_WS(' ',NULLIF("+OptionalColumnSql(schema,"nazwa")+",''),NULLIF("+OptionalColumnSql(schema,"imie")+",''),NULLIF("+OptionalColumnSql(schema,"nazwisko")+",'')),"+OptionalColumnSql(schema,"miejscowosc")+" FROM "+Identifier(info.Database)+"."+Identifier(form.Table)+" WHERE id>0 AND COALESCE(row_status,0)=0 AND BINARY LOWER(TRIM(email))=BINARY @email"+(id==null?"":" AND id=@id")+" ORDER BY id LIMIT 51");
			BusinessDb.AddWithValue(command.Parameters,"@email",email);
			if(id!=null)BusinessDb.AddWithValue(command.Parameters,"@id",id);
			var rows=new List<MailContactChoice>();
			await using var reader=await command.ExecuteReaderAsync(token);
			while(await reader.ReadAsync(token))rows.Add(new MailContactChoice(LoginText(reader[0]),LoginText(reader[1]),LoginText(reader[2])));
			return rows;
		},ct);
}
