/*
 * Runs CliApp.RunAsync to completion with captured output and error writers, a temporary data
 * folder per instance and a fixed clock, so tests can compare exact text and files. Dispose
 * deletes the folder and everything in it.
 */
using DomainTrail.Cli;

namespace DomainTrail.Tests;

/// <summary>Runs the command line in a data folder of its own, at a fixed time.</summary>
public sealed class CliRun : IDisposable
{
    /// <summary>
    /// A fixed UTC time on the hour; the other tests build their event times and expected keys from
    /// it.
    /// </summary>
    public static readonly DateTime Now = new(2026, 3, 11, 12, 0, 0, DateTimeKind.Utc);

    public string Root { get; } = Directory.CreateTempSubdirectory("dt-test-").FullName;

    public (int Code, string Out, string Err) Run(params string[] args) => RunAt(Now, args);

    public (int Code, string Out, string Err) RunAt(DateTime nowUtc, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = CliApp.RunAsync(args, output, error, default, Root, nowUtc).GetAwaiter().GetResult();
        return (code, output.ToString(), error.ToString());
    }

    public void Dispose() => Directory.Delete(Root, true);
}
