using DomainTrail.Cli;
using DomainTrail.Core.Config;
using DomainTrail.Core.Logging;
using Serilog;

// Entry point for the command line: the collect/report/check-audit commands plus the licensing ones.
try
{
    Paths.EnsureAll();
    // The async sink drops log events instead of blocking once 10000 are queued, so slow disk
    // writes never hold up a command.
    Log.Logger = AutoTicketLogging
        .AddAutoTicket(
            new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Async(w => w.File(Path.Combine(Paths.LogDir, "DomainTrail-cli-.log"), fileSizeLimitBytes: 1073741824,
                        rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14),
                bufferSize: 10000,
                blockWhenFull: false),
            "DomainTrail_Cli", AutoTicketLogging.CurrentVersion())
        .CreateLogger();
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
    // A logging failure must never stop the command: continue without file logging in that case.
}

try
{
    return await CliApp.RunAsync(args, Console.Out, Console.Error);
}
catch (Exception ex)
{
    Log.Error(ex, "CLI.Command failed");
    Console.Error.WriteLine("DomainTrail stopped because of an unexpected error. It has been reported to SOLMEVIO.");
    return 2;
}
finally
{
    // Drains the async buffer so the last entries, including a failure logged above, reach the
    // file.
    Log.CloseAndFlush();
}
