/*
 * Dispatches named calls from the form's Pascal scripts to host behaviour and returns each result
 * as a plain object. Dispatch runs in a fixed order, and the first handler that claims a name
 * wins. That order is: the call-center editor, a few component constructors, clipboard and key
 * helpers, pure functions, XML objects, indicators, print functions and database globals, and then
 * a case-insensitive switch. Cases share state through `_context`: `HostValues` holds string-keyed
 * flags and revisions that the page reads back, `Values` holds field values, and `Messages` and
 * `PendingReports` queue output. Any name that reaches no handler, or whose case breaks, ends in
 * an `Unsupported` exception.
 */
using System.Diagnostics;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Devices;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using RalroRen.Web.Printing;
using RalroRen.Web.Programs;
using Microsoft.AspNetCore.Http;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceFormPascalHost : IPascalHost, IPascalAsyncHost
{
    /// <summary>
    /// Many cases stand in for void routines and return `PascalNil.Instance`, an empty string or
    /// `0m`. Most cases read `arguments` by index without checking the count first. A call with too
    /// few arguments therefore fails with the list's out-of-range exception rather than an
    /// `Unsupported` error.
    /// </summary>
    public object Invoke(string name, IReadOnlyList<object> arguments)
    {
        // `CallCenterEditor` may be null, and only an explicit true result stops dispatch with an
        // empty string. A null editor or a false result lets the name continue down the chain.
        if (CallCenterEditor?.TryInvoke(name, arguments) == true) return "";
        // This synchronous entry point always rejects `RunAddAttachment` with a 422 `ApiException`
        // carrying the code `attachment_editor_continuation`.
        if (name.Equals("RunAddAttachment", StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(StatusCodes.Status422UnprocessableEntity, "attachment_editor_continuation",
                "RunAddAttachment w formularzu wymaga asynchronicznej kontynuacji okna EXE.");
        }
        // Component constructors map to dynamic controls of kind checkbox, select or edit.
        // `Single()` requires exactly one argument, the owner, and throws
        // `InvalidOperationException` for zero or several.
        if (name.Equals("TAdvOfficeCheckBox.Create", StringComparison.OrdinalIgnoreCase))
        {
            return DynamicControls.Create(arguments.Single(), "checkbox");
        }
        if (name.Equals("TColumnComboBox.Create", StringComparison.OrdinalIgnoreCase))
        {
            return DynamicControls.Create(arguments.Single(), "select");
        }
        if (name.Equals("TAdvEdit.Create", StringComparison.OrdinalIgnoreCase))
        {
            return DynamicControls.Create(arguments.Single(), "edit");
        }
        // Both item constructors share one factory, which receives the called name so it can tell
        // them apart.
        if (name.Equals("TComboItem.Create", StringComparison.OrdinalIgnoreCase)
            || name.Equals("TComboColumnItem.Create", StringComparison.OrdinalIgnoreCase))
        {
            return DynamicControls.CreateCollectionItem(name, arguments.Single());
        }
        // `Clipboard` and `GenerateKey` are checked before the pure-function table, so they take
        // precedence over any entry there with the same name.
        if (name.Equals("Clipboard", StringComparison.OrdinalIgnoreCase))
        {
            return SourceClipboard.Write(_context, arguments);
        }
        if (name.Equals("GenerateKey", StringComparison.OrdinalIgnoreCase))
        {
            return SourceConnectionKey.Emit(_context, arguments);
        }
        // Each `TryInvoke`/`TryCreate` returns true only when it owns the name. The order of these
        // lines is the precedence between them.
        if (PascalPureHostFunctions.TryInvoke(name, arguments, out var pure)) return pure;
        if (PascalXmlObjects.TryCreate(_context, name, arguments, out var xmlObject)) return xmlObject;
        if (SourceIndicators.TryInvoke(_context, name, arguments, out var indicator)) return indicator;
        // A name listed in `SourcePrintHost.Functions` never falls through to the database.
        // Without a `Printing` context it throws `Unsupported` with a "print context" suffix.
        if (SourcePrintHost.Functions.ContainsKey(name))
        {
            return Printing?.Invoke(name, arguments) ?? throw Unsupported(name + " print context");
        }
        // Database globals are the last handler before the switch. A switch case that shares a
        // name with a database global is never reached.
        if (_database.TryInvokeGlobal(name, arguments, out var databaseResult))
        {
            return databaseResult;
        }
        // The name is lowered with `ToLowerInvariant`, so every case label must be written in
        // lowercase. Cases that `break` instead of returning fall to the throw after the switch.
        switch (name.ToLowerInvariant())
        {
            // Child tables are matched by exact, case-sensitive name. `Take(2)` is enough to tell
            // one match from several. No match returns false quietly, two or more throw, and only
            // the listed adapter kinds accept a search value.
            case "setsearchvalue":
            {
                var targets = _layout.ShowTables.Where(t => t.Name == arguments[0].ToString()).Take(2).ToArray();
                if (targets.Length == 0) return false;
                if (targets.Length != 1) throw Unsupported("SetSearchValue ambiguous child table");
                if (targets[0].Adapter is not "invoice-lines" and not "source-records" and not "source-context" and not "source-query" and not "source-read" and not "communication-closures")
                    throw Unsupported("SetSearchValue: " + targets[0].Adapter);
                var value = SourceChildSearch.Normalize(arguments[1].ToString());
                // Per-table keys are prefixed with `table:` and the table's `SourceIdentity`.
                var tableKey = "table:" + targets[0].SourceIdentity;
                // The new revision is the stored `RefreshRevision` plus one, with a missing key
                // read as "0". For example, a stored "4" gives "5", and that value is written to
                // both `SearchRevision` and `RefreshRevision` so the page both re-searches and
                // refreshes. `checked` turns overflow into an `OverflowException`, and
                // `long.Parse` throws on a non-numeric stored value. The case always returns
                // false.
                var revision = checked(long.Parse(_context.HostValues.GetValueOrDefault(tableKey + ":RefreshRevision", "0"), CultureInfo.InvariantCulture) + 1L)
                    .ToString(CultureInfo.InvariantCulture);
                _context.HostValues[tableKey + ":SearchValue"] = value;
                _context.HostValues[tableKey + ":SearchRevision"] = revision;
                _context.HostValues[tableKey + ":RefreshRevision"] = revision;
                return false;
            }
            // Passes the three leading arguments as strings.
            case "loaddatatoform":
                return LoadSourceData(arguments[0].ToString(), arguments[1].ToString(), arguments[2].ToString());
            // Uses the same lookup and ambiguity rules as `SetSearchValue`, then toggles the
            // table's `$table:` control and returns its previous `Enabled` value.
            case "tableenabled":
            {
                var targets = _layout.ShowTables.Where(t => t.Name == arguments[0].ToString()).Take(2).ToArray();
                if (targets.Length == 0) return false;
                if (targets.Length != 1) throw Unsupported("TableEnabled ambiguous child table");
                var control = (IPascalHostObject)Control("$table:" + targets[0].SourceIdentity);
                var previous = control.GetMember("Enabled");
                // A real bool is used as is. Otherwise Windows uses OLE variant conversion, while
                // other platforms use `Convert.ToBoolean`, which accepts "True" or "false" text
                // but throws `FormatException` on strings such as "1".
                control.SetMember("Enabled", arguments[1] is bool enabled
                    ? enabled
                    : OperatingSystem.IsWindows()
                        ? PascalOleVariants.Boolean(arguments[1])
                        : Convert.ToBoolean(arguments[1], CultureInfo.InvariantCulture));
                return previous;
            }
            case "setfocus":
            {
                // Lookup is first by the exact field name. A name starting with "do" (any case)
                // falls back to the field named "fp" plus the rest, so "doKwota" resolves to
                // "fpKwota". With no field found, `FindComponent` is tried. The `as` cast and `?.`
                // make an unresolved or non-host target a silent no-op.
                var fieldName = arguments[0].ToString();
                var field = _form.Fields.FirstOrDefault(x => x.Name == fieldName)
                    ?? (fieldName.StartsWith("do", StringComparison.OrdinalIgnoreCase) ? _form.Fields.FirstOrDefault(x => x.Name == "fp" + fieldName[2..]) : null);
                ((field == null ? FindComponent(arguments[0].ToString()) : Control(field.Name)) as IPascalHostObject)?.InvokeMember("SetFocus", []);
                return PascalNil.Instance;
            }
            // A non-empty argument sets the form caption first. The current caption is always
            // returned, so an empty argument reads the caption without changing it.
            case "getsetcaption":
                if (arguments[0].ToString().Length > 0) ((FormControl)Control("$form")).SetMember("Caption", arguments[0].ToString());
                return FormCaption();
            case "runfile":
                // The URL branch applies only to one argument, or to two with an empty second. The
                // first must also be an absolute http or https URI; `Uri.Scheme` is lowercase, so
                // the comparison needs no case folding. Every other call is a file open through
                // `SourceTextExports.Open`.
                if (arguments.Count is 1 or 2 && (arguments.Count == 1 || arguments[1].ToString().Length == 0)
                    && Uri.TryCreate(arguments[0].ToString(), UriKind.Absolute, out var remote)
                    && remote.Scheme is "http" or "https")
                {
                    var normalized = SourceExternalUrl.Normalize(arguments[0].ToString());
                    // Without an `OpenSourceUrl` transport the call throws. With one, the
                    // normalized URL is handed over and the call returns the integer 0.
                    if (OpenSourceUrl == null) throw Unsupported("RunFile source URL transport");
                    OpenSourceUrl(normalized);
                    return 0;
                }
                return SourceTextExports.Open(_context, arguments);
            case "calljs":
                return SourceScannerCalls.Emit(_context, arguments);
            case "openurl":
            {
                var target = SourceExternalUrl.Normalize(arguments[0].ToString());
                // An empty normalized target skips the open, so the transport is only required
                // when there is something to open.
                if (target.Length > 0)
                {
                    if (OpenSourceUrl == null) throw Unsupported("OpenURL source action transport");
                    OpenSourceUrl(target);
                }
                return PascalNil.Instance;
            }
            case "replaceentities":
                // The flag is true only for a single-argument call. Any second argument, whatever
                // its value, passes false.
                return SourceHtmlEntities.Replace(arguments[0].ToString(), arguments.Count == 1);
            case "myinputbox":
            {
                // The `??` also treats a transport that returns null as missing. Both cases throw
                // `Unsupported`.
                var input = InputSourceAction?.Invoke(arguments) ?? throw Unsupported("MyInputBox source input transport");
                return input;
            }
            case "inputbox":
            {
                var input = StandardInputSourceAction?.Invoke(arguments) ?? throw Unsupported("InputBox source input transport");
                return input;
            }
            case "printbarcode":
            {
                var created = BarcodeSourceAction?.Invoke(arguments) ?? throw Unsupported("PrintBarCode source input transport");
                return created;
            }
            case "fnc_insert_dk_sklepy_crn":
                // Handled only on the promotion form that `CmsPromotionForm` recognises. Elsewhere
                // it breaks and ends in `Unsupported`.
                if (PascalDatabaseHost.CmsPromotionForm(_form)) return _database.QueueCmsPromotionRefresh(arguments);
                break;
            case "sleep":
                // Only a single argument that parses to exactly 100 is accepted.
                // `_blinkSleepMilliseconds` persists for the host's lifetime and is added to
                // before the cap check, so the 21st call reaches 2100 and fails, and every later
                // call fails too. Short-circuiting means rejected arguments never add to the
                // total.
                if (!(arguments.Count == 1 && int.TryParse(arguments[0].ToString(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var sleepDelay) && sleepDelay == 100
                    && (_blinkSleepMilliseconds += sleepDelay) <= 2000))
                {
                    throw Unsupported("Sleep bounded source blink");
                }
                InvoiceFieldBlink.Delay(_context, sleepDelay);
                return PascalNil.Instance;
            case "getvalue":
            {
                var fieldName = arguments[0].ToString();
                // Missing keys read as "" before `NativeControlValue` converts them.
                var value = NativeControlValue(fieldName, _context.Values.GetValueOrDefault(fieldName, ""));
                // For date-check fields the value is converted to its native temporal form, and
                // the result is recorded in `field:{name}:Checked`. An unchecked date returns the
                // "1900-12-30" text in place of the value. `Single` requires exactly one field
                // with that name.
                if (DateCheck(fieldName))
                {
                    var field = _form.Fields.Single(x => x.Name == fieldName);
                    value = FormLifecyclePlan.NativeTemporalValue(field, value);
                    var valid = FormLifecyclePlan.NativeDateCheckValue(value) != "1900-12-30";
                    _context.HostValues["field:" + fieldName + ":Checked"] = valid ? "true" : "false";
                    return valid ? value : "1900-12-30";
                }
                var source = _form.Fields.FirstOrDefault(x => x.Name == fieldName);
                // Values of fields known to the form pass through `SourceBinaryFields.NativeRead`.
                // Names without a field definition return the converted value unchanged.
                return source == null ? value : SourceBinaryFields.NativeRead(source, value);
            }
            case "setvalue":
            {
                // Writing to a key the form does not hold is silently ignored and returns "".
                if (!_context.Values.ContainsKey(arguments[0].ToString())) return "";
                var field = _form.Fields.FirstOrDefault(x => x.Name == arguments[0].ToString());
                // Blob-typed fields are encoded with `NativeWrite`; all other values go through
                // `PascalBinaryText.Decode`.
                var native = field != null && SourceBinaryFields.Blob(field.Type)
                    ? SourceBinaryFields.NativeWrite(field, arguments[1].ToString())
                    : PascalBinaryText.Decode(arguments[1].ToString());
                // When `NativeSelectEditLists.Assign` takes the value, it replaces the normal
                // store and the date and special-date steps are skipped.
                if (NativeSelectEditLists.Assign(_form, _context, arguments[0].ToString(), native)) return "";
                // The value is stored before `SourceSpecificDates.Apply` runs, so the date rules
                // see the new value.
                _context.Values[arguments[0].ToString()] = NativeControlValue(arguments[0].ToString(), native);
                if (DateCheck(arguments[0].ToString()))
                    SetDateChecked(arguments[0].ToString(),
                        FormLifecyclePlan.NativeDateCheckValue(native) != "1900-12-30");
                SourceSpecificDates.Apply(_form, _context, arguments[0].ToString());
                return "";
            }
            case "getformid":
                return RecordId(_context);
            case "activetablevts":
                // The user cart form returns its active tree from the delegate, or nil without
                // one. The mass-SMS form returns its recipient tree. Any other form breaks to
                // `Unsupported`.
                if (SourceOperationalForms.UserCart(_form)) return ActiveTableTree?.Invoke() ?? PascalNil.Instance;
                if (MassSmsRecipients(_form)) return MassSmsTree();
                break;
            case "vtsgetnodedata":
                // Node-data and cell reads are served only on the mass-SMS form and only with
                // exactly two arguments.
                if (MassSmsRecipients(_form) && arguments.Count == 2) return MassSmsTree().NodeData(arguments[0], arguments[1]);
                break;
            case "getpvirtualnodetext":
                if (MassSmsRecipients(_form) && arguments.Count == 2) return MassSmsTree().Cell(arguments[0], arguments[1]);
                break;
            case "getrandomint15":
            case "setsessionvalue":
            case "getsessionvalue":
            case "datediffindays":
                // These four names are forwarded in lowercase, together with the form and context.
                return SourceReservationDraft.Invoke(name.ToLowerInvariant(), arguments, _form, _context);
            case "crugetconfig":
                return ReadCruConfiguration(arguments[0].ToString());
            case "cruwithdraw":
                // A null `StageCruWithdrawal` throws before anything is invoked.
                return (StageCruWithdrawal ?? throw Unsupported("cruWithdraw outside the withdrawal form"))(arguments[0].ToString());
            case "applicationclose":
                return SourceApplicationClose.Request(_context);
            case "binpopen":
                // A null delegate, or a null result from it, throws `Unsupported`.
                return QueueFiscalDrawer?.Invoke()
                    ?? throw Unsupported("BinPOpen wymaga końcowej akcji formularza i wspólnego hosta fiskalnego.");
            case "binpconnectprinter":
                // During a cart-receipt call with a receipt delegate present, "0" is returned
                // without asking the device. Otherwise `ConnectionState` is queried with a flag
                // that is true only when `FiscalizeDocument` is set and the active call site is
                // `dk_faktury.ffiskalizuj2`. The result is returned as invariant-culture text.
                return PrepareCartFiscalReceipt != null
                    && SourceFiscalHost.IsCartReceiptCall(_context.ActiveHostCallSite)
                        ? "0"
                    : SourceFiscalHost.ConnectionState(_configuration, _database.Cancellation,
                        FiscalizeDocument != null
                        && _context.ActiveHostCallSite is { } fiscalCallSite
                        && fiscalCallSite.UnitName.Equals("dk_faktury", StringComparison.OrdinalIgnoreCase)
                        && fiscalCallSite.Routine.Equals("ffiskalizuj2", StringComparison.OrdinalIgnoreCase))
                        .ToString(CultureInfo.InvariantCulture);
            case "pobierzwage":
                // Requires no arguments, the `dk_sprzedaz_pr` table and a configuration. The
                // licence must not be read-only, though a null licence passes. Device settings are
                // loaded by blocking on `GetAwaiter().GetResult()`, and the same cancellation
                // token covers both the load and the scale read.
                if (arguments.Count != 0 || _form.Table != "dk_sprzedaz_pr"
                    || _configuration == null || _license?.ReadOnly == true)
                    throw Unsupported("PobierzWage wymaga edytowalnej pozycji sprzedaży");
                return SourceScale.Read(new DeviceSettings(_configuration)
                    .GetAsync(_database.Cancellation).GetAwaiter().GetResult(),
                    _database.Cancellation, ScaleExchange);
            case "binpqueue":
                // Always returns `0m` and does nothing else.
                return 0m;
            case "getclickid":
                // Converts the click id to a number with `Number`.
                return Number(SourceNavigationFormIdentity.ClickId(_context));
            case "autochangeform":
                return _context.AutoChangeForm;
            case "blockrelations":
                // With no arguments the flag becomes "true". With any argument, whatever its
                // value, it becomes "false".
                _context.HostValues["native:blockRelations"] = arguments.Count == 0 ? "true" : "false";
                return PascalNil.Instance;
            case "showmessageinfo":
                _context.Messages.Add(new PascalMessage("debug", arguments[0].ToString()));
                // The fixed "{0}" format keeps braces in the script's text from being read as
                // format items.
                Trace.TraceInformation("{0}", arguments[0].ToString());
                return "";
            case "showmessageerror":
                // The title comes from the third argument when it is present and non-empty, and
                // otherwise from a fixed default. The second argument is not read.
                _context.Messages.Add(new PascalMessage("error", arguments[0].ToString(),
                    arguments.Count > 2 && arguments[2].ToString().Length != 0
                        ? arguments[2].ToString() : "Informacja!", "red"));
                return PascalNil.Instance;
            case "showmessage":
                _context.Messages.Add(new PascalMessage("info", arguments[0].ToString()));
                return PascalNil.Instance;
            case "sm":
                // One exact combination of module, argument text and call site returns "" with no
                // message and no licence check.
                if (_form.Module == "00_system" && arguments[0].ToString() == "asdasda"
                    && _context.ActiveHostCallSite is { } syncCallSite
                    && syncCallSite.UnitName.Equals("extdb_scripts", StringComparison.OrdinalIgnoreCase)
                    && syncCallSite.Routine.Equals("sync_extdb", StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
                // After that exception, a missing licence throws. A non-developer licence produces
                // nothing, and a developer licence queues a message flagged `DeveloperOnly`.
                if (_license is null)
                    throw Unsupported("sm developer context");
                if (_license.Developer)
                    _context.Messages.Add(new PascalMessage("info", arguments[0].ToString())
                    {
                        DeveloperOnly = true
                    });
                return "";
            case "developermode":
                // Returns the licence's developer flag, or throws when no licence is set.
                return _license?.Developer ?? throw Unsupported("DeveloperMode trusted context");
            case "bh":
            case "balloonhint":
            {
                var hintText = arguments[0].ToString();
                var now = _context.LocalNow();
                // A non-empty hint identical to the last one, within three seconds either side of
                // it, is dropped. The timestamp is stored in round-trip "O" format so
                // `TryParseExact` can read it back exactly. An empty hint is never deduplicated.
                if (hintText.Length > 0 && _context.HostValues.GetValueOrDefault("native:lastHint") == hintText
                    && DateTime.TryParseExact(_context.HostValues.GetValueOrDefault("native:lastHintTime"), "O",
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var previousHint)
                    && Math.Abs((now - previousHint).TotalSeconds) < 3)
                {
                    return "";
                }
                // The body defaults to a single space so the later `Trim` removes it. For example,
                // the hint "Zapisano" with no body becomes "Zapisano\r\n " and then "Zapisano".
                // The duration defaults to 4000 ms when the third argument is missing or
                // unparsable.
                var body = arguments.Count > 1 && arguments[1].ToString().Length > 0 ? arguments[1].ToString() : " ";
                var delay = arguments.Count > 2 && int.TryParse(arguments[2].ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var requestedDelay) ? requestedDelay : 4000;
                _context.HostValues["native:lastHint"] = hintText;
                _context.HostValues["native:lastHintTime"] = now.ToString("O", CultureInfo.InvariantCulture);
                _context.Messages.Add(new PascalMessage("toast", (hintText + "\r\n" + body).Trim(), DurationMs: delay));
                return "";
            }
            case "addtoreport":
                // Requires three arguments, passed as strings.
                return _database.AddToReport(arguments[0].ToString(), arguments[1].ToString(), arguments[2].ToString());
            case "setformchange":
                // Only a one-argument call queues a history comment. The form-changed flag below
                // is set for any argument count, unless the limit check throws first.
                if (arguments.Count == 1)
                {
                    const long maximumReportCharacters = 64000;
                    const int maximumPendingReports = 64;
                    // At most 64 pending reports are allowed. The existing texts, with a null text
                    // counted as 1, plus the new text must not exceed 128,000 characters (twice
                    // 64,000). For example, 127,990 existing characters plus a 20-character text
                    // gives 128,010 and throws a 422 with the code `form_report_limit`.
                    if (_context.PendingReports.Count >= maximumPendingReports
                        || _context.PendingReports.Sum(x => (long)(x.Text == null ? 1 : x.Text.Length))
                            + arguments[0].ToString().Length > maximumReportCharacters * 2)
                        throw new ApiException(StatusCodes.Status422UnprocessableEntity, "form_report_limit",
                            "Przekroczono limit komentarzy historii otwartego formularza.");
                    _context.PendingReports.Add(new PascalPendingReport(_form.Table, arguments[0].ToString()));
                }
                _context.HostValues["native:formChanged"] = "true";
                return PascalNil.Instance;
            case "setgetformchange":
                // Passes only the first argument.
                return SourceFormChangeFlag.Set(_context, _form, arguments[0]);
            case "printpreviewclose":
                // A missing print context is skipped, but the close request is still recorded.
                Printing?.ClosePreview();
                return SourcePrintPreviewClose.Request(_context);
            case "strtocolor":
                return PascalNativeColors.StrToColor(arguments[0].ToString());
            case "getcontrastcolor":
                return PascalNativeColors.GetContrastColor(arguments[0]);
            case "explode":
                // Only Windows is supported, because the optional third argument is compared as an
                // OLE variant. The two-argument form defaults that flag to true.
                return OperatingSystem.IsWindows()
                    ? Explode(arguments[0].ToString(), arguments[1].ToString(),
                        arguments.Count == 2 || PascalOleVariants.Compare(arguments[2], "true") == 0)
                    : throw Unsupported("Explode Variant comparison platform");
            case "explodestring":
                return LegacyPascalStrings.Split(arguments);
            case "explodestringparams":
                return LegacyPascalStrings.SplitParameters(arguments);
            case "getstringparam":
                return LegacyPascalStrings.Parameter(arguments);
            case "getformchange":
                // Without a captured baseline the call throws. In the comparison below, a missing
                // baseline key reads as null, which differs from every value including "", so a
                // field without a baseline entry always counts as changed.
                if (!_context.HostValues.ContainsKey("native:baselineCaptured"))
                    throw Unsupported("GetFormChange change report");
                // Change is reported only while the form is not auto-changed, is enabled, has
                // reportFirst set to "false" and its row is not locked. It then also needs pending
                // reports, or a difference from the captured baseline in any field outside pnl_head.
                return !_context.AutoChangeForm
                    && _context.HostValues.GetValueOrDefault("field:$form:Enabled") != "false"
                    && _context.HostValues.GetValueOrDefault("native:reportFirst") == "false"
                    && _context.Values.GetValueOrDefault("lock_row") != "1"
                    && (_context.PendingReports.Count > 0
                        || _form.Fields.Where(x => x.NativePanel != "pnl_head").Any(x => _context.Values.GetValueOrDefault(x.Name, "") != _context.HostValues.GetValueOrDefault("native:baseline:" + x.Name)));
            case "panelhide":
            case "panelshow":
            {
                // An unknown panel name is ignored and returns "". `SingleOrDefault` throws if two
                // panels share the name.
                var panel = _layout.Panels.SingleOrDefault(x => x.Name == arguments[0].ToString());
                // `name` keeps the script's original casing, so it is compared case-insensitively.
                if (panel != null) _context.HostValues["panel:" + panel.Name + ":Visible"] = name.Equals("panelshow", StringComparison.OrdinalIgnoreCase) ? "true" : "false";
                return "";
            }
            case "savestringlist":
                return SourceStringListExports.Save(_context, arguments);
            case "savetexttofile":
                return SourceTextExports.Save(_context, arguments);
            case "getopendialog":
                // The second constructor argument selects the dialog kind: false for open and true
                // for save.
                return new SourceFileDialog(this, false);
            case "selectfile":
                return SourceFileDialog.Select(new SourceFileDialog(this, false), arguments);
            case "selectdir":
            case "selectdirectory":
            {
                // A null transport, or a null result from it, throws `Unsupported`.
                var selected = DirectorySourceAction?.Invoke()
                    ?? throw Unsupported("SelectDir: brakuje transportu natywnego wyboru katalogu");
                return selected;
            }
            case "getsavedialog":
                return new SourceFileDialog(this, true);
            case "loadstring":
                // The exported text is read first. If that yields null, the `ReadInputFile`
                // delegate is tried, and if both yield null the call throws.
                return SourceFileInputs.Text(SourceTextExports.Read(_context, arguments[0].ToString())
                    ?? ReadInputFile?.Invoke(arguments[0].ToString())
                    ?? throw Unsupported("LoadString: wybierz plik w otwartym formularzu"));
            case "getselectedid":
                // A button selection takes priority. With no argument, or with an argument equal
                // to the selected table (any case), the ids are joined with ';', so ids 3 and 7
                // give "3;7". Any other argument names a column to read for those ids.
                if (SourceButtonSelection.TryRead(_context, out var selectedTable, out var selectedIds))
                {
                    return arguments.Count == 0 || arguments[0].ToString().Equals(selectedTable, StringComparison.OrdinalIgnoreCase)
                        ? string.Join(';', selectedIds)
                        : _database.SelectedValues(selectedTable, selectedIds, arguments[0].ToString());
                }
                // The fallback is the list selection saved in `HostValues`. Empty entries are
                // dropped from its id list, and the column defaults to "id". With neither
                // selection present the result is "".
                if (_context.HostValues.TryGetValue("native:list:Table", out var selectedListTable))
                {
                    var column = arguments.Count > 0 ? arguments[0].ToString() : "id";
                    return _database.SelectedValues(selectedListTable, _context.HostValues.GetValueOrDefault("native:list:Ids", "").Split(';', StringSplitOptions.RemoveEmptyEntries), column);
                }
                return "";
            case "opentickiets":
                SourceSupportOpen.Emit(_context);
                return PascalNil.Instance;
            case "runviewattachment":
                // The attachment argument defaults to "0" when none is given.
                return SourceAttachmentView.Emit(_context, _form, arguments.Count > 0 ? arguments[0].ToString() : "0");
            case "notificationsrefresh":
                return SourceNotificationRefresh.Emit(_context);
            case "refreshnewmessages":
                return SourceMailUnreadRefresh.Emit(_context);
            case "updateapp":
                SourceApplicationUpdates.Dialog(_context);
                return PascalNil.Instance;
            case "updateapplication":
                return SourceApplicationUpdates.Download(_context, arguments[0]);
            case "getactiveselectwindowpager":
                // The cast to `object?` lets `??` fall back to `PascalNil` when there is no pager.
                return (object?)_context.ActiveSelectWindowPager ?? PascalNil.Instance;
            case "showmessagewindow":
                SourceMessageOpen.Emit(_context, Text(arguments[0]));
                return PascalNil.Instance;
            case "refreshlist":
                SourceNamedListRefresh.Emit(_context, Text(arguments[0]));
                return PascalNil.Instance;
            case "odswiezkonta":
                // A fresh GUID makes each call's revision differ from the last.
                _context.HostValues["mail:AccountsRevision"] = Guid.NewGuid().ToString("N");
                return PascalNil.Instance;
            case "createmenuitem":
                // Creating a menu item is accepted and does nothing.
                return PascalNil.Instance;
            case "refreshactivetable":
                // Only a call with no argument, or with "false" in any case, bumps the list
                // revision. A missing key counts as "0", so the first bump writes "1". Any other
                // argument makes the call a no-op.
                if (arguments.Count == 0 || arguments[0].ToString().Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    var current = _context.HostValues.GetValueOrDefault("list:RefreshRevision", "0");
                    _context.HostValues["list:RefreshRevision"] = (long.Parse(current, CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
                }
                return PascalNil.Instance;
            case "refreshalltablesnomodal":
                RefreshNoModal();
                return PascalNil.Instance;
            case "selectlastmodified":
                RequestLastModified(null);
                return PascalNil.Instance;
            case "refreshalltables":
                RefreshTables();
                return "";
            case "parentrefreshalltables":
                // Without a parent the call is a no-op. A parent whose host is not this class
                // throws.
                if (_parent != null)
                {
                    var parent = _parent.Host as InvoiceFormPascalHost
                        ?? throw Unsupported("ParentRefreshAllTables parent context");
                    parent.RefreshTables();
                }
                return "";
            case "getparentid":
                // Without a parent the result is `0m`.
                return _parent == null ? 0m : RecordId(_parent);
            case "parentformtablename":
                return _parent?.TableName ?? "";
            case "parentform":
                // A parent hosted by this class returns its live `$form` control. Otherwise one
                // `FormControl` over the parent context is created on first use and reused from
                // `_parentRecordControl`.
                return _parent == null
                    ? PascalNil.Instance
                    : (_parent.Host as InvoiceFormPascalHost) is var parentHost && parentHost != null
                        ? parentHost.Control("$form")
                        : _parentRecordControl ?? (_parentRecordControl = new FormControl(_parent, "$form"));
            case "parentgetformid":
                // Without a parent this returns the negated login user id, so user "12" gives -12,
                // or 0 when there is no identity.
                return _parent == null ? -Number(_context.LoginIdentity?.UserId ?? "0") : RecordId(_parent);
            case "inbarcode":
                return _context.HostValues.GetValueOrDefault("native:barcodeActive") == "true";
            case "startbcl":
            {
                // Succeeds only when no reader is configured, meaning the value is null, "" or
                // "null". A configured reader throws.
                if (_configuration == null) throw Unsupported("StartBCL configuration context");
                var readerId = SourceHostConfiguration.Read(_configuration, ["Urzadzenia", "CzytnikID", ""]);
                return readerId is null or "" or "null"
                    ? PascalNil.Instance : throw Unsupported("StartBCL configured reader");
            }
            case "stopbcl":
                return PascalNil.Instance;
            case "getba":
                // The purchase RR buffer name is diverted: reading it always returns "", and other
                // names read the named buffers.
                return InvoiceNumbering.IsPurchaseRrBuffer(_context, arguments[0].ToString())
                    ? ""
                    : Buffers.GetNamed(arguments[0].ToString());
            case "setba":
                // Writing "1" to the purchase RR buffer copies the current `nrdok` into the
                // preview key. Any other value removes that key. Other names write the named
                // buffers.
                if (InvoiceNumbering.IsPurchaseRrBuffer(_context, arguments[0].ToString()))
                {
                    if (arguments[1].ToString() == "1")
                        _context.HostValues["invoice:purchase-rr:preview"] = _context.Values.GetValueOrDefault("nrdok", "");
                    else
                        _context.HostValues.Remove("invoice:purchase-rr:preview");
                }
                else Buffers.SetNamed(arguments[0].ToString(), arguments[1].ToString());
                return 0m;
            case "getbuffer":
            case "getb":
                // The slot is the first argument and defaults to 0 when missing or unparsable.
                // This `int.TryParse` uses the current culture.
                return Buffers.Get(arguments.Count == 0 ? 0 : int.TryParse(arguments[0].ToString(), out var readSlot) ? readSlot : 0);
            case "setbuffer":
            case "setb":
                // The argument order is reversed here: the value comes first and the slot second,
                // again defaulting to 0.
                Buffers.Set(arguments.Count <= 1 ? 0 : int.TryParse(arguments[1].ToString(), out var writeSlot) ? writeSlot : 0, arguments[0].ToString());
                return 0m;
            case "clearbuffers":
                Buffers.Clear();
                return 0m;
            case "fncpl_zadanie_to_historia":
                // A null plugin delegate, or a null result from it, throws.
                return InvokeSourcePlugin?.Invoke(name)
                    ?? throw Unsupported("Brakuje źródła pluginu " + name + ".");
            case "googlecalendaradditem":
                // Only sets the calendar integration's authorization flag to "false" and returns
                // "".
                _context.HostValues["integration:google-calendar:Authorized"] = "false";
                return "";
            case "loadvariables":
                _database.LoadRecordVariables();
                return PascalNil.Instance;
            case "getoptions":
                // The second argument defaults to "".
                return _database.InvokeMember("GetOptions", arguments[0].ToString(), arguments.Count > 1 ? arguments[1].ToString() : "")!;
            case "firmainfo":
                // The sales calculation setting is overridden by `InvoiceDiscountCalculationMode`
                // when that value is set. All other keys read `dk_company`.
                return InvoiceDiscountCalculationMode != null
                    && arguments[0].ToString().Equals("typ_obliczen_sprzedaz", StringComparison.OrdinalIgnoreCase)
                        ? InvoiceDiscountCalculationMode
                        : Info("dk_company", arguments[0].ToString());
            case "userinfo":
                // Both cases need a login identity and throw without one.
                return Info("dk_users", arguments[0].ToString(), _context.LoginIdentity?.UserId ?? throw Unsupported("UserInfo"));
            case "ifczk":
                return NavigationConditions.PermissionOptionEnabled(Info(
                    "dk_users", "opc_czk",
                    _context.LoginIdentity?.UserId ?? throw Unsupported("ifczk")));
            case "printparagon":
                // The cart-receipt route is checked first, then the `dk_faktury.fPrintParagon`
                // call site. Any other caller gets a 422, and nothing is sent to a device.
                if (PrepareCartFiscalReceipt != null
                    && SourceFiscalHost.IsCartReceiptCall(_context.ActiveHostCallSite))
                {
                    return PrepareCartFiscalReceipt(arguments[0].ToString());
                }
                if (FiscalizeDocument != null
                    && _context.ActiveHostCallSite is { } callSite
                    && callSite.UnitName.Equals("dk_faktury", StringComparison.OrdinalIgnoreCase)
                    && callSite.Routine.Equals("fPrintParagon", StringComparison.OrdinalIgnoreCase))
                {
                    return FiscalizeDocument(arguments[0].ToString());
                }
                throw new ApiException(StatusCodes.Status422UnprocessableEntity, "source_fiscal_receipt",
                    "Wydruk rzeczywistego paragonu wymaga adaptera drukarki fiskalnej. Nie wysłano dokumentu do urządzenia.");
            case "userinforefresh":
                // The cached user names are always invalidated. The reload runs only when
                // `dk_users` exists, and then the user id must parse with no sign or whitespace
                // and be positive, otherwise the call throws. The id is written in invariant form
                // into the SQL. The result of `GetTable` is not used.
                _database.InvalidateUserNames();
                if (_database.TableExists("dk_users"))
                {
                    if (!long.TryParse(_context.LoginIdentity?.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out var userId) || userId <= 0)
                        throw Unsupported("UserInfoRefresh identity");
                    _database.InvokeMember("GetTable",
                        "SELECT * FROM dk_users WHERE id=" + userId.ToString(CultureInfo.InvariantCulture));
                }
                return 0m;
            case "updateoddzialy":
                if (_database.TableExists("dk_oddzialy"))
                {
                    var columns = _database.Columns("dk_oddzialy");
                    // Only those of the four columns that exist in the table are selected, each
                    // passed through `Identifier`.
                    var selected = new[] { "id", "nazwa", "skrot", "visdel" }
                        .Where(columns.ContainsKey).Select(PascalDatabaseHost.Identifier);
                    _database.InvokeMember("GetTable", "SELECT " + string.Join(',', selected) + " FROM dk_oddzialy");
                }
                return 0m;
            case "loginuserstatus":
                // Unlike the other user lookups, this one passes a possibly null user id without
                // throwing.
                return Number(Info("dk_users", "status", _context.LoginIdentity?.UserId));
            case "loginusernazwa":
                return UserName();
            case "loginuserlogin":
                return Info("dk_users", "login", _context.LoginIdentity?.UserId ?? throw Unsupported("LoginUserLogin"));
            case "getidprogram":
                // Returns the stored program id, or a fixed default when none is stored.
                return _context.HostValues.GetValueOrDefault("native:programId", "63");
            case "getprogramserie":
                return (_license ?? throw Unsupported("GetProgramSerie license context")).Series;
            case "serialtype":
                // Throws when no serial type is stored.
                return _context.HostValues.TryGetValue("native:serialType", out var type)
                    ? Number(type)
                    : throw Unsupported("SerialType license context");
            case "gensymbol":
            {
                return LegacyPascalSymbols.Generate(_context, NumberIdentity(), arguments);
            }
            case "getsymbolnext":
                return InvoiceNumbering.IsPurchaseRrBuffer(_context, arguments[0].ToString())
                    ? LegacyPascalSymbols.Peek(_database, _context, NumberIdentity, arguments, Buffers)
                    : LegacyPascalSymbols.Preview(_database, _context, NumberIdentity(), arguments, Buffers);
            case "incsymbolnext":
                return LegacyPascalSymbols.Increment(_database, _context, arguments, Buffers);
            case "decsymbolnext":
                return LegacyPascalSymbols.Decrement(_database, _context, arguments, Buffers);
            case "getsymbolcurrent":
                return LegacyPascalSymbols.Current(_database, _context, arguments, Buffers);
            case "getsymbollast":
                return LegacyPascalSymbols.Last(_database, _context, NumberIdentity(), arguments, Buffers);
            case "moduleexists":
                return _database.SourceModuleExists(arguments);
            case "findfield":
            {
                // Two arguments with a matching panel name return that panel's control. Otherwise
                // the first argument is looked up as a field.
                if (arguments.Count == 2) { var panel = _layout.Panels.SingleOrDefault(x => x.Name == arguments[1].ToString()); if (panel != null) return Control("$panel:" + panel.Name); }
                return Find(arguments[0].ToString());
            }
            case "findfieldtxt":
                // Looks up the field named "dl" followed by the argument.
                return Find("dl" + arguments[0].ToString());
            case "parentfindfield":
                // Returns a control only for keys the parent holds. Its host is passed as it is,
                // which may be null.
                return _parent != null && _parent.Values.ContainsKey(arguments[0].ToString())
                    ? new FormControl(_parent, arguments[0].ToString(), _parent.Host as InvoiceFormPascalHost)
                    : PascalNil.Instance;
            case "parentgetvalue":
            {
                // Without a parent, the optional second argument is the result, or "" when it is
                // absent.
                if (_parent == null) return arguments.Count > 1 ? arguments[1].ToString() : "";
                var value = _parent.Values.GetValueOrDefault(arguments[0].ToString(), "");
                var host = _parent.Host as InvoiceFormPascalHost;
                var field = host?._form.Fields.FirstOrDefault(x => x.Name == arguments[0].ToString());
                // Binary decoding uses the parent's field definitions, and only when the parent is
                // hosted by this class.
                return field == null ? value : SourceBinaryFields.NativeRead(field, value);
            }
            case "parentsetvalue":
                // Writes only to keys the parent already holds. Any other call is a silent no-op
                // returning "".
                if (_parent != null && _parent.Values.ContainsKey(arguments[0].ToString()))
                {
                    var host = _parent.Host as InvoiceFormPascalHost;
                    var field = host?._form.Fields.FirstOrDefault(x => x.Name == arguments[0].ToString());
                    _parent.Values[arguments[0].ToString()] = field == null
                        ? arguments[1].ToString()
                        : SourceBinaryFields.NativeWrite(field, arguments[1].ToString());
                }
                return "";
            // The colour is set before `Enabled`, and the `SetField` result for `Enabled` is
            // returned.
            case "fieldenabled": SetField(arguments[0].ToString(), "Color", PascalNativeColors.GetColorConstant("clWindow")); return SetField(arguments[0].ToString(), "Enabled", "true");
            case "fielddisabled": SetField(arguments[0].ToString(), "Color", PascalNativeColors.GetColorConstant("clBtnFace")); return SetField(arguments[0].ToString(), "Enabled", "false");
            case "fieldhide": return SetField(arguments[0].ToString(), "Visible", "false");
            case "fieldshow": return SetField(arguments[0].ToString(), "Visible", "true");
            case "fieldcolor2":
                // Always throws.
                throw Unsupported("FieldColor2 must execute its source body");
            // An empty colour argument restores `clWindow`.
            case "fieldcolor": return SetField(arguments[0].ToString(), "Color", arguments[1].ToString().Length == 0 ? PascalNativeColors.GetColorConstant("clWindow") : PascalNativeColors.StrToColor(arguments[1].ToString()));
            case "changepage":
            {
                // Takes the first page with that name across all sections. An unknown page returns
                // nil.
                var page = _layout.Sections.SelectMany(s => s.Pages).FirstOrDefault(x => x.Name == arguments[0].ToString());
                if (page == null) return PascalNil.Instance;
                // "%" in the new caption is replaced with the current caption, so "% (3)" on the
                // page "Pozycje" becomes "Pozycje (3)". The glow and colour apply only when a
                // third or fourth argument is given.
                if (arguments.Count > 1) _context.HostValues["page:" + page.Name + ":Caption"] = arguments[1].ToString().Replace("%", page.Caption);
                if (arguments.Count > 2) _context.HostValues["page:" + page.Name + ":Glow"] = arguments[2].ToString();
                if (arguments.Count > 3) _context.HostValues["page:" + page.Name + ":Color"] = arguments[3].ToString();
                return Control("$page:" + page.Name);
            }
            case "changeparentfield":
            {
                // Unknown fields are ignored. For known ones, each extra argument is stored as
                // `Layout1`, `Layout2` and so on, in argument order.
                if (Find(arguments[0].ToString()) is PascalNil) return "";
                for (var i = 1; i < arguments.Count; i++) _context.HostValues["field:" + arguments[0].ToString() + ":Layout" + i.ToString()] = arguments[i].ToString();
                return "";
            }
            case "createbutton":
                // A button is marked `Detached` when its parent is not `pnlBtnLeft` and that
                // parent is not found. The button's control is returned in either case.
                var button = PascalNativeButtons.Create(_context, arguments);
                if (button.Parent != "pnlBtnLeft" && FindComponent(button.Parent) is PascalNil) _context.HostValues["button:" + button.Name + ":Detached"] = "true";
                return Control("$button:" + button.Name);
            case "deletebutton": PascalNativeButtons.Delete(_context, arguments[0].ToString()); return PascalNil.Instance;
            case "saveform":
                // Passes true when exactly one argument is given.
                return (SaveCurrentForm ?? throw Unsupported("SaveForm current transaction"))(arguments.Count == 1);
            case "saveformtoxml":
                if (CompileCreatorDraft == null)
                    throw Unsupported("SaveFormToXML wymaga bieżącego projektu Kreatora.");
                // Needs the two leading arguments as strings.
                CompileCreatorDraft(arguments[0].ToString(), arguments[1].ToString());
                return PascalNil.Instance;
            case "parentsaveform":
                if (RequestParentSave == null)
                    throw Unsupported("ParentSaveForm wymaga zapisu pozycji w bieżącym formularzu nadrzędnym.");
                RequestParentSave();
                return PascalNil.Instance;
            case "parentsave":
                // Without a parent this returns the negated user id as invariant text. With a
                // parent it always throws.
                if (_parent == null) return (-Number(_context.LoginIdentity?.UserId ?? "0")).ToString(CultureInfo.InvariantCulture);
                throw Unsupported("ParentSave wymaga zapisu pozycji w transakcji bieżącego formularza nadrzędnego.");
            case "loadform":
                return LoadCurrentForm?.Invoke(arguments) ?? throw Unsupported("LoadForm current transaction");
            case "openformnoparent":
                if (OpenSourceForm == null)
                    throw Unsupported("OpenFormNoParent requires the current form's source handoff");
                // A normal return from `OpenSourceForm` still ends in `Unsupported`, so every path
                // through these cases throws.
                OpenSourceForm(SourceFormOpenArguments.NoParent(arguments));
                throw Unsupported("OpenFormNoParent adapter did not issue a typed handoff");
            case "openform":
            case "openformmodal":
            case "openmodal":
            case "openformmodaltsl":
                if (OpenSourceForm == null)
                    throw Unsupported("OpenForm source callback without a terminal UI handoff");
                OpenSourceForm(arguments);
                throw Unsupported("OpenForm adapter did not issue a typed handoff");
            case "mymessagebox":
                // `Flags` runs before the transport check, and its result is not used.
                SourceMessageBox.Flags(arguments);
                return (ConfirmSourceAction
                    ?? throw Unsupported("MyMessageBox source confirmation transport"))(arguments);
            case "smex":
            case "showmessagetime":
                // The flag is true only for `ShowMessageTime`, compared case-insensitively on the
                // original name.
                return (MessageSourceAction
                    ?? throw Unsupported("source message confirmation transport"))(arguments, name.Equals("ShowMessageTime", StringComparison.OrdinalIgnoreCase));
            case "showconfirm":
                // The auto-hint is hidden before the choice transport is checked, so it stays
                // hidden even when that throws.
                _context.HostValues["autohint:Visible"] = "false";
                return (ChoiceSourceAction
                    ?? throw Unsupported("source choice confirmation transport"))(arguments);
            case "showtable":
            {
                // Both selection cases throw when the transport is missing or returns null.
                var selected = SelectSourceRecord?.Invoke(arguments)
                    ?? throw Unsupported("ShowTable source selection transport");
                return selected;
            }
            case "showtabletsl":
            {
                var selected = SelectSourceList?.Invoke(arguments)
                    ?? throw Unsupported("ShowTableTSL source selection transport");
                return selected;
            }
            case "showautohint":
                ShowSourceAutoHint(arguments);
                return PascalNil.Instance;
            case "fsettrash":
                // `NumberStyles.None` rejects signs and whitespace, and the stored value is
                // normalized, so "007" is stored as "7".
                if (!long.TryParse(arguments[0].ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var trashCount) || trashCount < 0)
                    throw Unsupported("fsetTrash nonnegative counter");
                _context.HostValues["trash:Count"] = trashCount.ToString(CultureInfo.InvariantCulture);
                return PascalNil.Instance;
            case "tstringlist.create":
                return new PascalStringList();
            case "getbarcodetype":
                // Falls back to "code39" when the configuration has no barcode type.
                return (decimal)SourceFormImages.BarcodeType(SourceHostConfiguration.Read(_configuration,
                        ["Drukowanie", "KodKreskowy", "code39"]));
            case "tasbarcode.create":
            {
                // The owner must be this host's own `$form` control.
                if (arguments[0] is not FormControl owner || owner.Owner != this || owner.Name != "$form")
                    throw Unsupported("TAsBarcode owner");
                return new SourceFormImages.Barcode(_context);
            }
            case "closeautohint":
            case "hideautohint":
                _context.HostValues["autohint:Visible"] = "false";
                return "";
            case "lockformspec":
            case "unlockformspec":
            {
                // The target must be a `$form` control. The unlock name enables the form and the
                // lock name disables it.
                if (arguments[0] is not FormControl target || target.Name != "$form") throw Unsupported("LockFormSpec target");
                SetFormEnabled(name.Equals("unlockformspec", StringComparison.OrdinalIgnoreCase));
                return 0m;
            }
            case "copy":
            {
                // Follows 1-based Pascal indexing, with start and length clamped at zero and casts
                // that truncate. For example, `Copy("Faktura", 3, 10)` gives start 2 and length
                // min(10, 5), which is "ktura". A start past the end returns "".
                var start = Math.Max(0, (int)PascalNumbers.NativeArgument(arguments[1]) - 1);
                var length = Math.Max(0, (int)PascalNumbers.NativeArgument(arguments[2]));
                return start < arguments[0].ToString().Length ? arguments[0].ToString().Substring(start, Math.Min(length, arguments[0].ToString().Length - start)) : "";
            }
            case "strtoint":
                return (decimal)PascalNumbers.StrToInt(arguments[0].ToString());
            case "mord":
                // Returns the first UTF-16 code unit as a decimal. An empty string throws.
                return arguments[0].ToString().Length > 0 ? (decimal)arguments[0].ToString()[0] : throw Unsupported("mOrd empty string");
            case "strtofloat":
                return PascalNumbers.StrToFloat(arguments[0].ToString());
            case "abs":
                return Math.Abs(PascalNumbers.NativeArgument(arguments[0]));
            case "assigned":
                // Only `PascalNil` counts as unassigned.
                return arguments[0] is not PascalNil;
            case "date":
                // Both `date` and `now` use the context's local clock.
                return _context.LocalNow().Date;
            case "now":
                return _context.LocalNow();
            case "strtodatedef":
            case "strtodatetimedef":
                // The first argument is parsed with the invariant culture. If that fails,
                // `DateValue` of the second argument is the result.
                return DateTime.TryParse(arguments[0].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate) ? parsedDate : DateValue(arguments[1]);
            case "strtodatetime":
                return DateValue(arguments[0]);
            case "strtodate":
                return DateValue(arguments[0]).Date;
            case "encodedate":
                // Invalid year, month or day values make the `DateTime` constructor throw
                // `ArgumentOutOfRangeException`.
                return new DateTime((int)PascalNumbers.NativeArgument(arguments[0]), (int)PascalNumbers.NativeArgument(arguments[1]), (int)PascalNumbers.NativeArgument(arguments[2]));
            case "incday":
                // Adds one day by default. A fractional count adds part of a day.
                return DateValue(PascalDates.NativeArgument(arguments[0])).AddDays(arguments.Count > 1 ? (double)PascalNumbers.NativeArgument(arguments[1]) : 1);
            case "incmin":
                return DateValue(PascalDates.NativeArgument(arguments[0])).AddMinutes((double)PascalNumbers.NativeArgument(arguments[1]));
            case "datetimetostr":
                // Always uses the fixed pattern "yyyy-mm-dd hh:nn:ss".
                return PascalDateFormatting.Format("yyyy-mm-dd hh:nn:ss", arguments[0]);
            case "formatfloat":
                // The first argument is used directly as a .NET numeric format string, with the
                // invariant culture.
                return PascalNumbers.NativeArgument(arguments[1]).ToString(arguments[0].ToString(), CultureInfo.InvariantCulture);
            case "formatdatetime":
                return PascalDateFormatting.Format(arguments[0].ToString(), PascalDates.NativeArgument(arguments[1]));
            default:
                throw Unsupported(name);
        }
        // Reached only by the cases above that `break`.
        throw Unsupported(name);
    }
}
