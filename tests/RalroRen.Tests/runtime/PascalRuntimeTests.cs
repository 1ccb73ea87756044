using RalroRen.Web.Pascal;

namespace RalroRen.Tests.Runtime;

// Form and list hooks are Pascal units run through PascalRuntime: every save, print or list
// action of a module rests on the interpreter running them as written.
public sealed class PascalRuntimeTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"pascal-{Guid.NewGuid():N}");

    /// <summary>
    /// Each test instance gets its own folder, which also serves as the runtime's only module root.
    /// </summary>
    public PascalRuntimeTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    private string Unit(string name, string body)
    {
        var path = Path.Combine(_root, name + ".pas");
        // The three header lines come before the body, so body line n is reported as line n + 3.
        File.WriteAllText(path, $"unit {name};\ninterface\nimplementation\n{body}\nend.\n");
        return path;
    }

    // var/out parameters run under a host profile, as every form and list host gives one.
    private PascalExecutionResult Run(string path, string hook, params object[] arguments) =>
        new PascalRuntime(new PascalRuntimeOptions { ModuleRoots = [_root], HostCapabilities = new PascalHostCapabilities() })
            .Execute(path, hook, new PascalExecutionContext(new Dictionary<string, string>(), null, "", "test"), arguments);

    [Fact]
    public void RunsAHookWithRoutinesLoopsAndCase()
    {
        var path = Unit("totals", """
            function Sum(n: integer): integer;
            var i: integer;
            begin
              Result := 0;
              for i := 1 to n do
              begin
                if i = 3 then continue;
                if i > 9 then break;
                Result := Result + i;
              end;
            end;

            procedure Twice(var value: integer);
            begin
              value := value * 2;
            end;

            function OnCheck(text: string): string;
            var total: integer;
            begin
              total := Sum(StrToInt(text));
              Twice(total);
              case total of
                0, 1: Result := 'none';
                24: Result := 'sum ' + IntToStr(total);
              else
                Result := 'other';
              end;
            end;
            """);

        // Sum(5) skips 3 and adds 1 + 2 + 4 + 5 = 12. Twice makes it 24, which hits the case
        // branch.
        var result = Run(path, "OnCheck", "5");

        Assert.True(result.HookFound);
        Assert.Equal("sum 24", result.Result);
    }

    [Fact]
    public void AndAndOrLeaveTheRightOperandUnevaluatedOnceTheLeftDecides()
    {
        var path = Unit("gates", """
            function OnCheck(text: string): string;
            var n: integer;
            begin
              n := StrToInt(text);
              if (n > 0) and (10 div n > 1) then Result := 'big' else Result := 'small';
              if (n = 0) or (10 div n > 1) then Result := Result + '|ok';
            end;
            """);

        // With n = 0 the right operand would divide by zero. "small|ok" shows it was never
        // evaluated.
        Assert.Equal("small|ok", Run(path, "OnCheck", "0").Result);
        // With n = 2, 10 div 2 = 5 > 1, so "and" evaluates its right side and gives "big".
        Assert.Equal("big|ok", Run(path, "OnCheck", "2").Result);
    }

    [Fact]
    public void ReportsAHookTheUnitDoesNotDeclareAsNotFound()
    {
        var path = Unit("empty", "function Other: string;\nbegin\n  Result := 'x';\nend;");

        var result = Run(path, "OnSave");

        // A missing hook is not an error. It reports HookFound false and an empty result.
        Assert.False(result.HookFound);
        Assert.Equal("", result.Result);
    }

    [Fact]
    public void HandlesARaisedErrorInExceptAndRunsFinally()
    {
        var path = Unit("guarded", """
            function OnSave(text: string): string;
            begin
              Result := '';
              try
                try
                  if text = '' then raise Exception.Create('empty');
                  Result := 'ok';
                finally
                  Result := Result + '|done';
                end;
              except
                Result := Result + '|caught';
              end;
            end;
            """);

        Assert.Equal("ok|done", Run(path, "OnSave", "a").Result);
        // On empty text the raise skips 'ok'. finally still appends "|done", then except appends
        // "|caught".
        Assert.Equal("|done|caught", Run(path, "OnSave", "").Result);
    }

    [Fact]
    public void AnUnhandledRaiseReachesTheCallerWithItsMessageAndLine()
    {
        var path = Unit("failing", "function OnSave: string;\nbegin\n  raise Exception.Create('Brak numeru');\nend;");

        var error = Assert.Throws<PascalRuntimeException>(() => Run(path, "OnSave"));

        var diagnostic = Assert.Single(error.Diagnostics);
        Assert.Equal(("source_raise", "Brak numeru", 6), (diagnostic.Code, diagnostic.Message, diagnostic.Line));
    }

    [Fact]
    public void ASyntaxErrorIsReportedAtItsLineBeforeAnythingRuns()
    {
        var path = Unit("broken", "function OnSave: string;\nbegin\n  Result := 'a' +;\nend;");

        var error = Assert.Throws<PascalRuntimeException>(() => Run(path, "OnSave"));

        Assert.Equal(6, error.Diagnostics[0].Line);
    }

    [Fact]
    public void HashesWithSha224AcrossTwoBlocks()
    {
        // GetSHA hashes the UTF-16 code units; 30 characters are 60 bytes, so the padding opens a
        // second block.
        var path = Unit("hashes", "function OnSave: string;\nbegin\n  Result := GetSHA('abcdefghijklmnopqrstuvwxyzabcd', '224');\nend;");

        Assert.Equal("ac5b8e09d73c8e4c60a43119ae48ebc89fc5dce25c26cfc6e662a657", Run(path, "OnSave").Result);
    }

    [Fact]
    public void StrReplaceReplacesEveryOccurrenceOfTheSearchText()
    {
        // The arguments are, in order, the search text, the replacement, and the subject.
        var path = Unit("replaces", "function OnSave: string;\nbegin\n  Result := str_replace('-', '/', '2024-01-31');\nend;");

        Assert.Equal("2024/01/31", Run(path, "OnSave").Result);
    }

    [Fact]
    public void StopsAnEndlessLoopAtTheInstructionLimit()
    {
        var path = Unit("endless", "function OnSave: string;\nbegin\n  while true do Result := 'x';\nend;");

        var error = Assert.Throws<PascalRuntimeException>(() => Run(path, "OnSave"));

        // The instruction limit ends the loop and is the only diagnostic reported.
        Assert.Equal("instruction_limit", Assert.Single(error.Diagnostics).Code);
    }
}
