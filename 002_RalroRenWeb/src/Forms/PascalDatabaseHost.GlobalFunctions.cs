/*
 * Routes named global function calls from Pascal scripts to host-side code, by checking the name
 * against one candidate after another, mostly with case-insensitive ordinal comparison. Almost
 * every matching branch checks the argument count, converts the arguments through helpers such as
 * Text and Integer, stores the result in value and returns true. A name that nothing handles ends
 * with PascalNil and false, so the caller can resolve it some other way. Branches that touch the
 * database run inside DatabaseOperation, and many pass the shared context and cancellationToken on
 * to helper classes. The Query members at the end wrap QueryCoreRead in that same
 * DatabaseOperation for scripts and other host code.
 */
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using RalroRen.Web.Programs;


namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    /// <summary>
    /// Returns true once a branch has produced value; helper failures surface as exceptions rather
    /// than as a false result. Because the checks run in order, a name handled by an earlier
    /// explicit branch never reaches the generic tables further down, such as PascalSystemMath,
    /// TryInvokeNumber or NativeFunctions.
    /// </summary>
    public bool TryInvokeGlobal(string name, IReadOnlyList<object?> args, out object? value)
    {
        // This branch registers the request but neither sets value nor returns, so control falls
        // through to the later checks and the final outcome depends on them.
        if (name.Equals("CreateForeignKey", StringComparison.OrdinalIgnoreCase))
        {
            // The last argument is true only when the feature is enabled, allowWrite is set, transaction is
            // present and both writeValidator and setupAuthorization are null. The same context test guards
            // RebuildAttachments below.
            SourceWarehouseForeignKey.Request(context, args, WarehouseForeignKeyEnabled && allowWrite && transaction is not null && writeValidator is null && setupAuthorization is null);
        }

        if (name.Equals("RebuildAttachments", StringComparison.OrdinalIgnoreCase))
        {
            // The checks short-circuit from left to right, so context is dereferenced only after
            // the write, transaction and validator conditions have passed, and the table must be
            // dk_konserwacja whatever its letter case.
            if (!allowWrite || transaction is null || writeValidator is not null || setupAuthorization is not null || !context!.TableName.Equals("dk_konserwacja", StringComparison.OrdinalIgnoreCase) || _sourceAttachments is null)
            {
                throw new ApiException(422, "attachment_rebuild_context", "Odbudowa wymaga aktywnej transakcji konserwacji.");
            }

            if (args.Count != 1)
            {
                throw Failure("RebuildAttachments wymaga jednej ścieżki katalogu.");
            }

            // Blocks on the asynchronous rebuild, because this entry point is synchronous. The
            // cancellation token cancellationToken is passed through, so a cancelled script stops the rebuild.
            _sourceAttachments.Rebuild(Text(args[0]), cancellationToken).GetAwaiter().GetResult();
            // A procedure-style call: scripts get PascalNil instead of a result.
            value = PascalNil.Instance;
            return true;
        }

        if (name.Equals("ImportMainTables", StringComparison.OrdinalIgnoreCase))
        {
            // Ignores any arguments and returns whatever SourceMainTables produces.
            value = SourceMainTables();
            return true;
        }

        if (name.Equals("GenSerial", StringComparison.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The issuer is the logged-in user id, parsed with NumberStyles.None, so "42" is
            // accepted while "-1", " 42" and "4,2" are rejected. The user's dk_users status must
            // read exactly "0"; a missing login or any other status ends in a 403.
            if (!long.TryParse(context!.LoginIdentity?.UserId, NumberStyles.None, CultureInfo.InvariantCulture, out var issuer)
                || issuer <= 0 || ReadInfo("dk_users", "status", issuer.ToString(CultureInfo.InvariantCulture)) != "0")
            {
                throw new ApiException(403, "serial_generation_issuer", "Generowanie numerów seryjnych wymaga bieżącej sesji administratora aplikacji.");
            }
            var call = SourceLegacySerialGenerator.Read(args, cancellationToken);
            // The key is the uppercase hex SHA-256 of the JSON form of the parsed call, so two
            // calls with identical arguments produce the same key.
            var serial = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(call))));
            // The post-increment hands SendExternal the current position and advances the counter,
            // so each external call in one context gets its own sequence number. The generator
            // runs inside the delegate passed to SendExternal instead of being called directly
            // here.
            var reply = HttpEffects!.SendExternal("serial-generation", serial, context!.SourceHttpPosition++, () => Task.FromResult(new SourceHttpClient.Reply(
                SourceLegacySerialGenerator.Generate(call, cancellationToken, null), null)), cancellationToken).GetAwaiter().GetResult();
            value = reply.Text;
            return true;
        }

        if (name.Equals("RunAddAttachment", StringComparison.OrdinalIgnoreCase))
        {
            value = "";
            return true;
        }

        if (name.Equals("Round", StringComparison.OrdinalIgnoreCase) || name.Equals("Trunc", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure($"{name} wymaga dokładnie jednego argumentu.");
            }

            // The trunc flag comes from the name alone: Trunc passes true and Round passes false.
            value = PascalNativeRounding.Invoke(args[0], name.Equals("Trunc", StringComparison.OrdinalIgnoreCase), nativeVariant: true, nativeEmpty: true);
            return true;
        }

        if (name.Equals("SerialInfo", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 0)
            {
                throw Failure("SerialInfo nie przyjmuje argumentów.");
            }

            value = SourceSerialInfo.Read(_moduleLicense, cancellationToken);
            return true;
        }

        if (name.Equals("OpenSettings", StringComparison.OrdinalIgnoreCase))
        {
            // The modal-settings delegate must be supplied by the hosting form; without it the
            // call fails with 422 before the arguments are turned into a request.
            var ask = SettingsAnswer ?? throw new ApiException(422, "settings_context", "Ten host nie udostępnia modalnego okna ustawień.");
            var request = SettingsQuestion(args);
            // The delegate's outcome is not read; the script always gets PascalNil.
            ask(request);
            value = PascalNil.Instance;
            return true;
        }

        if (name.Equals("StartThread", StringComparison.OrdinalIgnoreCase))
        {
            // Passes the thread registry and the collector; the RequireThreadCollector callback is
            // handed over without being invoked here.
            value = SourceThreadOperation.InvokeNative(_sourceThreads, ThreadCollector, args, RequireThreadCollector, cancellationToken);
            return true;
        }

        if (name.Equals("StartBackupThread", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 0)
            {
                throw Failure("StartBackupThread nie przyjmuje argumentów.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Yields false when the host has no backup service, otherwise whatever Request
            // returns.
            value = _sourceBackup?.Request() ?? false;
            return true;
        }

        if (name.Equals("LoadTableFromCSV", StringComparison.OrdinalIgnoreCase)
            || name.Equals("LoadTableFromXLSX", StringComparison.OrdinalIgnoreCase)
            || name.Equals("LoadFromXLSX", StringComparison.OrdinalIgnoreCase)
            || name.Equals("CSVFromXLSX", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure($"{name} wymaga nazwy jednego wybranego pliku.");
            }

            var inputName = Text(args[0]);
            // Lookup order: first a text export known to the current context, then the
            // ReadInputFile delegate if one is set, and only when both give null the 409 error.
            var bytes = SourceTextExports.Read(context, inputName) ?? ReadInputFile?.Invoke(inputName)
                ?? throw new ApiException(409, "source_file_scope", $"{name}: wybierz plik w bieżącym formularzu lub opcji listy.");
            // Lowercasing lets the switch match any casing. Only the four names above reach this
            // point, so the default arm serves CSVFromXLSX.
            var key = name.ToLowerInvariant();
            value = key switch
            {
                "loadtablefromcsv" => SourceCsvTable.Read(bytes, cancellationToken),
                "loadtablefromxlsx" => SourceWorkbook.Table(bytes, cancellationToken),
                "loadfromxlsx" => new SourceWorkbookDataSet(SourceWorkbook.Table(bytes, cancellationToken)),
                _ => SourceWorkbook.Csv(bytes, cancellationToken)
            };
            return true;
        }

        if (name.Equals("GetAttachment", StringComparison.OrdinalIgnoreCase))
        {
            value = NativeMailAttachment(args);
            return true;
        }

        if (name.Equals("SaveTextToFile", StringComparison.OrdinalIgnoreCase))
        {
            value = SourceTextExports.Save(context, args);
            return true;
        }

        if (name.Equals("LoadString", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("LoadString wymaga nazwy jednego wybranego lub odebranego pliku.");
            }

            var inputName = Text(args[0]);
            // Same two-step file lookup as the CSV/XLSX loaders above, with its own error message.
            var bytes = SourceTextExports.Read(context, inputName) ?? ReadInputFile?.Invoke(inputName)
                ?? throw new ApiException(409, "source_file_scope", "LoadString: wybierz plik w bieżącej operacji lub odbierz go przez adapter importu.");
            value = SourceFileInputs.Text(bytes);
            return true;
        }

        if (name.Equals("FileExists", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("FileExists wymaga jednej ścieżki pliku.");
            }

            // InputFileExists is passed along so the existence check can also see files selected
            // through the input delegate.
            value = SourceScriptFiles.Exists(context, Text(args[0]), InputFileExists, cancellationToken);
            return true;
        }

        if (name.Equals("GetTempFileName", StringComparison.OrdinalIgnoreCase))
        {
            value = SourceScriptFiles.TemporaryName(args, cancellationToken);
            return true;
        }

        if (name.Equals("DeleteFile", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("DeleteFile wymaga jednej ścieżki pliku.");
            }

            // Thumbnail bookkeeping is updated only when the delete actually succeeded; a failed
            // delete leaves it untouched.
            var deleted = SourceScriptFiles.Delete(context, Text(args[0]), cancellationToken);
            if (deleted)
            {
                SourceThumbnailFiles.Deleted(NativeThumbnailConfiguration, Text(args[0]));
            }
            value = deleted;
            return true;
        }

        if (name.Equals("SaveThumbnail", StringComparison.OrdinalIgnoreCase))
        {
            value = SaveNativeThumbnail(args);
            return true;
        }

        if (name.Equals("FileCopy", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count < 2)
            {
                throw Failure("FileCopy wymaga ścieżki źródłowej i docelowej.");
            }

            // The overwrite flag is true when no third argument is given; otherwise only the text
            // "true" in any letter case enables it, so "False", "1" or "yes" all give false.
            var copied = SourceScriptFiles.Copy(
                context,
                Text(args[0]),
                Text(args[1]),
                args.Count < 3 || Text(args[2]).ToLowerInvariant() == "true",
                ReadInputFile,
                cancellationToken);
            // A successful copy marks the source thumbnail as consumed only when the source is not
            // one of the context's text exports.
            if (copied && !SourceTextExports.Known(context, Text(args[0])))
            {
                SourceThumbnailFiles.Consumed(NativeThumbnailConfiguration, Text(args[0]));
            }
            value = copied;
            return true;
        }

        if (name.Equals("ForceDirectories", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("ForceDirectories wymaga jednej ścieżki katalogu.");
            }

            value = SourceLocalDirectories.Create(Text(args[0]), cancellationToken);
            return true;
        }

        if (name.Equals("DirectoryExists", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("DirectoryExists wymaga jednej ścieżki katalogu.");
            }

            value = SourceLocalDirectories.Exists(Text(args[0]), cancellationToken);
            return true;
        }

        if (name.Equals("JSON2XML", StringComparison.OrdinalIgnoreCase) || name.Equals("XML2JSON", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure($"{name} wymaga jednego argumentu tekstowego.");
            }

            // Direction follows the name: JSON2XML converts to XML and XML2JSON converts to JSON.
            value = name.Equals("JSON2XML", StringComparison.OrdinalIgnoreCase) ? SourceJsonXml.ToXml(Text(args[0])) : SourceJsonXml.ToJson(Text(args[0]));
            return true;
        }

        if (name.Equals("PrepareZPL", StringComparison.OrdinalIgnoreCase))
        {
            value = SourceZpl.Generate(args, cancellationToken);
            return true;
        }

        if (name.Equals("JSON2HTML", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("JSON2HTML wymaga jednego argumentu tekstowego.");
            }

            value = SourceJsonHtml.Render(Text(args[0]), cancellationToken);
            return true;
        }

        if (name.Equals("VNRDokCheck", StringComparison.OrdinalIgnoreCase))
        {
            // Arguments go unchecked to NumberingGaps, which is responsible for its own
            // validation.
            value = NumberingGaps(args);
            return true;
        }

        if (name.Equals("ValidString", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 2)
            {
                throw Failure("ValidString wymaga wzorca i wartości.");
            }
            // The skip flag is read from configuration on the first ValidString call and cached.
            // SetConfig resets it to null so the next call reads it again.
            _skipNativeValidation ??= SourceFieldRules.ExpressionValidationDisabled(_sourceConfiguration);
            // While validation is disabled every value passes and the pattern is not evaluated.
            value = _skipNativeValidation.Value || SourceFieldRules.NativeValid(Text(args[0]), Text(args[1]));
            return true;
        }

        if (name.Equals("ifcloud", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 0)
            {
                throw new ArgumentException("ifcloud nie przyjmuje argumentów.");
            }

            value = 0m;
            return true;
        }

        if (name.Equals("CalcInt", StringComparison.OrdinalIgnoreCase))
        {
            value = PascalContractInterest.Invoke(args);
            return true;
        }

        if (name.Equals("AztecDecoder", StringComparison.OrdinalIgnoreCase))
        {
            value = PascalAztecDecoder.Invoke(args);
            return true;
        }

        if (name.Equals("PokazUtworzWiadomosc", StringComparison.OrdinalIgnoreCase))
        {
            value = SourceMessageOpen.Compose(context, args);
            return true;
        }

        if (name.Equals("SendMessage", StringComparison.OrdinalIgnoreCase))
        {
            value = SendSourceMessage(args);
            return true;
        }

        if (name.Equals("GetFieldInfo", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 2 || _sourceConfiguration is null)
            {
                throw Failure("GetFieldInfo wymaga dwóch argumentów i bieżącego katalogu XML.");
            }

            value = SourceFieldMetadata.Read(_sourceConfiguration, Text(args[0]), Text(args[1]), SourceModule, cancellationToken);
            return true;
        }

        if (name.Equals("Base64Encode", StringComparison.OrdinalIgnoreCase) || name.Equals("Base64Decode", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike most branches, the argument must already be a string; it is not converted
            // through Text, so a number fails with InvalidCastException instead of Failure.
            if (args.Count != 1 || args[0] is not string source)
            {
                throw new InvalidCastException("Base64 wymaga jednego argumentu tekstowego AnsiString.");
            }

            value = name.Equals("Base64Encode", StringComparison.OrdinalIgnoreCase)
                ? PascalNativeBase64.Encode(source)
                : PascalNativeBase64.Decode(source);
            return true;
        }

        // The math and random tables are consulted only after the explicit names above, which
        // therefore take precedence over same-named entries in these tables.
        if (PascalSystemMath.Functions.ContainsKey(name))
        {
            value = PascalSystemMath.Invoke(name, args);
            return true;
        }

        if (PascalSystemRandom.Functions.ContainsKey(name))
        {
            // Random functions also receive context, unlike the math functions.
            value = PascalSystemRandom.Invoke(context, name, args);
            return true;
        }

        if (name.Equals("ExtractFileName", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("ExtractFileName wymaga jednego argumentu.");
            }

            value = LegacyPascalPaths.FileName(Text(args[0]));
            return true;
        }

        if (name.Equals("InsertFile", StringComparison.OrdinalIgnoreCase))
        {
            // The six-argument form is the image import; every other arity takes the ODT template
            // path below.
            if (args.Count == 6)
            {
                value = DatabaseOperation(() =>
                {
                    return ImageImport == null
                        ? throw Failure("InsertFile6 wymaga wybranych plików z bieżącej opcji importu.")
                        : ImageImport.InsertFile(this, args);
                });
                return true;
            }

            value = DatabaseOperation(() =>
            {
                // The target template id is resolved from the current table, record id and
                // arguments before write permission is checked.
                var id = SourceOdtInputs.Target(context!.TableName, context!.RecordId, args);
                RequireWrite();
                // The third argument names the selected file, and the ODT reader delegate turns it
                // into the template content.
                var source = ReadSourceOdt ?? throw Failure("InsertFile wymaga formularza importu ODT i wybranego pliku.");
                var content = source(Text(args[2]));
                var columns = Columns("dk_templates");
                // dk_templates must have a tresc column whose type name contains "text", as well
                // as a status column.
                if (!columns.TryGetValue("tresc", out var contentType) || !contentType.Contains("text", StringComparison.OrdinalIgnoreCase) || !columns.ContainsKey("status"))
                {
                    throw Failure("InsertFile wymaga źródłowego pola tekstowego tresc i statusu szablonu.");
                }
                // The scalar query returns "" when no row matches, so the comparison with the id's
                // invariant text fails for an unknown template.
                if (ParameterScalar("SELECT id FROM dk_templates WHERE id=@id", "", ("@id", id)) != id.ToString(CultureInfo.InvariantCulture))
                {
                    throw Failure("InsertFile wskazuje nieistniejący bieżący szablon.");
                }
                // Writes the content and sets status to 1 in the same statement.
                WriteParameters("UPDATE dk_templates SET tresc=@content,status=1 WHERE id=@id", ("@content", content), ("@id", id));
                return true;
            });
            // The script receives the inner result; this method returns true either way.
            return true;
        }

        // Generic numeric functions are tried only after every name above.
        if (TryInvokeNumber(name, args, out var numeric))
        {
            value = numeric;
            return true;
        }

        if (name.Equals("Log", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("Log przyjmuje jeden tekst wpisu do lokalnego dziennika Pascal.");
            }

            value = Diagnostics.SourcePascalLog.Append(_sourceConfiguration, context, Text(args[0]), cancellationToken);
            return true;
        }

        if (name.Equals("SMSCredits", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 0)
            {
                throw Failure("SMSCredits nie przyjmuje argumentów.");
            }

            value = ReadSourceSmsCredits();
            return true;
        }

        if (name.Equals("SendSMS", StringComparison.OrdinalIgnoreCase))
        {
            value = QueueSourceSms(args);
            return true;
        }

        if (name.Equals("SendMail", StringComparison.OrdinalIgnoreCase))
        {
            value = SendMail(args);
            return true;
        }

        if (name.Equals("mailBlackList", StringComparison.OrdinalIgnoreCase))
        {
            value = SetSourceMailBlacklist(args);
            return true;
        }

        if (name.Equals("RegisterCron", StringComparison.OrdinalIgnoreCase))
        {
            value = RegisterSourceCron(args);
            return true;
        }

        if (name.Equals("CheckPermisions", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 4)
            {
                throw Failure("CheckPermisions wymaga czterech argumentów.");
            }

            // The first argument is converted with Integer, falling back to 0, and the second and
            // third are passed as text; the fourth argument is not used by the check itself.
            value = _permissionCheck!(Integer(args[0], 0), Text(args[1]), Text(args[2]));
            // The fourth argument must be exactly "true", case-sensitively, unlike FileCopy's
            // flag; in that case a denial also queues an error message naming the table.
            if (value is false && Text(args[3]) == "true")
            {
                context!.Messages.Add(new PascalMessage("error", "Brak uprawnień do wybranej operacji w tabeli " + Text(args[1]) + "."));
            }
            return true;
        }

        if (name.Equals("DateToStr", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("DateToStr wymaga jednej daty.");
            }

            value = PascalDates.DateText(PascalDates.Convert(PascalDates.NativeArgument(args[0])));
            return true;
        }

        if (name.Equals("MinutesBetween", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 2)
            {
                throw Failure("MinutesBetween wymaga dwóch dat.");
            }

            value = PascalDates.MinutesBetween(PascalDates.NativeArgument(args[0]), PascalDates.NativeArgument(args[1]));
            return true;
        }

        if (name.Equals("GetConfig", StringComparison.OrdinalIgnoreCase))
        {
            value = SourceHostConfiguration.Read(_sourceConfiguration, args);
            return true;
        }

        if (name.Equals("SetConfig", StringComparison.OrdinalIgnoreCase))
        {
            value = SourceHostConfiguration.Write(_sourceConfiguration, args, cancellationToken);
            // Any configuration write may change the validation setting, so the cached ValidString
            // flag is cleared here.
            _skipNativeValidation = null;
            // After a three-argument write to the required-fields key, the UI host value is
            // refreshed to "true" or "false" from the local preference.
            if (args.Count == 3 && SourceHostConfiguration.RequiredFieldsKey(Text(args[0]), Text(args[1])))
            {
                context!.HostValues["ui:RequiredFieldPreference"] = Tools.LocalPreferenceFolders.RequiredFieldsDisabled(_sourceConfiguration) ? "true" : "false";
            }
            return true;
        }

        if (name.Equals("DateTimeToUnix", StringComparison.OrdinalIgnoreCase) || name.Equals("UnixToDateTime", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count is not (1 or 2))
            {
                throw Failure("Konwersja daty Unix wymaga daty/sekund i opcjonalnej flagi UTC.");
            }

            // UTC defaults to true with one argument. With two arguments, Convert.ToBoolean
            // decides: "false" or 0 gives local time, and "true" or a non-zero number gives UTC.
            var utc = args.Count == 1 || Convert.ToBoolean(args[1], CultureInfo.InvariantCulture);
            value = name.Equals("DateTimeToUnix", StringComparison.OrdinalIgnoreCase)
                ? PascalDates.ToUnix(PascalDates.NativeArgument(args[0]), utc)
                : PascalDates.FromUnix(args[0], utc);
            return true;
        }

        // ProgramInfo fills value itself when it recognises the name.
        if (ProgramInfo.TryInvoke(name, args, out value))
        {
            return true;
        }

        if (name.Equals("GetOptions", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count < 1)
            {
                throw Failure("GetOptions wymaga nazwy ustawienia.");
            }

            // The optional second argument defaults to the empty string.
            value = GetOptions(Text(args[0]), args.Count > 1 ? Text(args[1]) : "");
            return true;
        }

        if (name.Equals("SetOptions", StringComparison.OrdinalIgnoreCase) || name.Equals("CreateOptions", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 2)
            {
                throw Failure("SetOptions/CreateOptions wymaga nazwy i wartości.");
            }

            InvokeMember(name, args);
            // The script gets back the value it passed in, not the result of InvokeMember.
            value = args[1];
            return true;
        }

        if (name.Equals("CreateVariable", StringComparison.OrdinalIgnoreCase) || name.Equals("SetVariable", StringComparison.OrdinalIgnoreCase))
        {
            // SetVariable takes exactly two arguments; CreateVariable takes two to five.
            if (name.Equals("SetVariable", StringComparison.OrdinalIgnoreCase) ? args.Count != 2 : args.Count is < 2 or > 5)
            {
                throw Failure("Niepoprawna liczba argumentów zapisu zmiennej.");
            }

            InvokeMember(name, args);
            value = PascalNil.Instance;
            return true;
        }

        if (name.Equals("fUsunDuplikatyTotal", StringComparison.OrdinalIgnoreCase))
        {
            value = RemoveSourceDuplicates(args);
            return true;
        }

        if (name.Equals("LoadVariables", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("LoadVariables wymaga jednego źródłowego argumentu.");
            }

            LoadRecordVariables();
            value = PascalNil.Instance;
            return true;
        }

        if (name.Equals("RekordInfo", StringComparison.OrdinalIgnoreCase) || name.Equals("StartValues", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("RekordInfo/StartValues wymaga nazwy pola.");
            }

            // Both names read the same start-value entry, keyed by the field name; a field with no
            // stored start value yields "".
            value = context!.HostValues.GetValueOrDefault("native:startValue:" + Text(args[0]), "");
            return true;
        }

        if (name.Equals("HideSave", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 0)
            {
                throw Failure("HideSave nie przyjmuje argumentów.");
            }

            value = PascalNil.Instance;
            return true;
        }

        if (name.Equals("ifMSSQLUTFDecode", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("ifMSSQLUTFDecode wymaga jednego argumentu.");
            }

            value = Text(args[0]);
            return true;
        }

        if (name.Equals("EncodeString", StringComparison.OrdinalIgnoreCase) || name.Equals("DecodeString", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 1)
            {
                throw Failure("EncodeString/DecodeString wymagają jednego argumentu.");
            }

            value = name.Equals("EncodeString", StringComparison.OrdinalIgnoreCase)
                ? PascalBinaryText.Encode(Text(args[0]))
                : PascalBinaryText.Decode(Text(args[0]));
            return true;
        }

        if (name.Equals("GenDate", StringComparison.OrdinalIgnoreCase) || name.Equals("GenDateTime", StringComparison.OrdinalIgnoreCase))
        {
            // Dates are generated relative to the context's local now; GenDateTime keeps the time
            // part.
            value = PascalDates.Generate(name.Equals("GenDateTime", StringComparison.OrdinalIgnoreCase), args, context!.LocalNow());
            return true;
        }

        if (name.Equals("BinTimeToStr", StringComparison.OrdinalIgnoreCase))
        {
            value = PascalDates.Duration(args);
            return true;
        }

        if (name.Equals("EncodeDate", StringComparison.OrdinalIgnoreCase))
        {
            value = PascalDates.Encode(args);
            return true;
        }

        if (name.Equals("FreeDaysBetweenDate", StringComparison.OrdinalIgnoreCase))
        {
            value = SourceFreeDays(args);
            return true;
        }

        if (name.Equals("DaysInAMonth", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count != 2)
            {
                throw Failure("DaysInAMonth wymaga roku i miesiąca.");
            }

            // Defaulting to -1 makes an unconvertible argument fail the range check below instead
            // of being treated as a valid number.
            var year = Integer(args[0], -1);
            var month = Integer(args[1], -1);
            if (year is < 0 or > ushort.MaxValue || month is < 1 or > 12)
            {
                throw Failure("Niepoprawny rok lub miesiąc DaysInAMonth.");
            }

            // Gregorian leap rule: 2024 and 2000 give 29 days for February, while 1900 and 2023
            // give 28.
            int days = month switch
            {
                2 => year % 4 == 0 && (year % 100 != 0 || year % 400 == 0) ? 29 : 28,
                4 or 6 or 9 or 11 => 30,
                _ => 31
            };
            // Returned as decimal, the numeric type used for script numbers here.
            value = (decimal)days;
            return true;
        }

        if (name.ToLowerInvariant() is "incd" or "incm" or "incy" or "inch" or "incmin" or "incsec" or "incms")
        {
            if (args.Count != 2)
            {
                throw Failure("Inc* wymaga dwóch argumentów.");
            }

            // The original name, not the lowercased one, is passed on to select the unit.
            value = PascalDates.Increment(name, args[0], args[1]);
            return true;
        }

        if (name.Equals("GetValueTSL", StringComparison.OrdinalIgnoreCase))
        {
            // Reads at most one row. Each column becomes a "name=value" line, so columns id and
            // nazwa with the row 5, "A" give "id=5" and "nazwa=A". When there is no row the list
            // stays empty.
            var first = Query(Text(args[0]), 1);
            var result = new PascalStringList();
            if (!first.End)
            {
                for (var i = 0; i < first.Columns.Count; i++)
                {
                    result.InvokeMember("Add", [first.Columns[i] + "=" + first.Cell(i)]);
                }
            }
            value = result;
            return true;
        }

        // Last resort: any other registered native function is dispatched through InvokeMember.
        if (NativeFunctions.ContainsKey(name))
        {
            value = InvokeMember(name, args);
            return true;
        }

        // Unhandled names leave value as PascalNil and return false.
        value = PascalNil.Instance;
        return false;
    }

    /// <summary>
    /// Runs the query through DatabaseOperation, so scripts use the same database wrapper as the
    /// other operations here; limit and offset default to 0.
    /// </summary>
    public PascalTableObject Query(string sql, int limit = 0, int offset = 0)
    {
        return DatabaseOperation(() => QueryCore(sql, limit, offset));
    }

    /// <summary>
    /// Maps a string to SQL text and its named parameters.
    /// </summary>
    internal Func<string, (string Sql, IReadOnlyList<(string Name, object? Value)> Parameters)>? OwnedQuerySource { get; set; }

    /// <summary>
    /// The params collection is copied into an array because QueryCore takes a params array.
    /// </summary>
    internal PascalTableObject QueryParameters(string sql, int limit, int offset, params IReadOnlyList<(string Name, object? Value)> parameters)
        => DatabaseOperation(() => QueryCore(sql, limit, offset, parameters.ToArray()));

    /// <summary>
    /// Same path as QueryParameters, but QueryCoreRead is asked for binary-only reading.
    /// </summary>
    internal PascalTableObject QueryBinaryParameters(string sql, int limit, int offset, IReadOnlyList<(string Name, object? Value)> parameters)
      => DatabaseOperation(() => QueryCoreRead(sql, limit, offset, parameters.ToArray(), binaryOnly: true));

    /// <summary>
    /// The true returned from the delegate only satisfies DatabaseOperation's result type; callers
    /// get nothing back.
    /// </summary>
    internal void PopulateSourceVariables() => DatabaseOperation(() => { ReloadVariables(); return true; });

    /// <summary>
    /// The non-binary path shared by Query and QueryParameters.
    /// </summary>
    private PascalTableObject QueryCore(string sql, int limit, int offset, params (string Name, object? Value)[] parameters)
        => QueryCoreRead(sql, limit, offset, parameters, binaryOnly: false);
}
