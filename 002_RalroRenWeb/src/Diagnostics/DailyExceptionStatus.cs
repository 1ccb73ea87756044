namespace RalroRen.Web.Diagnostics;

/// <summary>Zarejestrowany stan dziennego procesu robota wyjątków.</summary>
public sealed record DailyExceptionStatus(long Queued, long Written,
  long Dropped, long WriteFailures, string LastWriteError);
