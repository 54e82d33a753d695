// Stand-in for the AutoTicket Serilog sink: the ticket service it posts to cannot be had here, so
// this sink sends nothing and writes each ticket as one line to Serilog's SelfLog instead.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace Serilog.Sinks.AutoTicket;

/// <summary>What every ticket is reported with.</summary>
public sealed class AutoTicketSinkOptions
{
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string Environment { get; set; } = "";
    public bool IncludeProperties { get; set; } = true;
}

public static class AutoTicketLoggerConfigurationExtensions
{
    /// <summary>Turns each log event at or above minimumLevel into a ticket.</summary>
    public static LoggerConfiguration AutoTicket(this LoggerSinkConfiguration sinkConfiguration, string ingestKey,
        Action<AutoTicketSinkOptions>? configure = null, LogEventLevel minimumLevel = LogEventLevel.Error)
    {
        var options = new AutoTicketSinkOptions();
        configure?.Invoke(options);
        return sinkConfiguration.Sink(new AutoTicketSink(options), minimumLevel);
    }
}

internal sealed class AutoTicketSink(AutoTicketSinkOptions options) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        var properties = options.IncludeProperties
            ? " " + string.Join(" ", logEvent.Properties.Select(p => $"{p.Key}={p.Value}"))
            : "";
        var source = logEvent.Exception is { } ex ? " [" + ex.GetType().Name + "]" : "";
        SelfLog.WriteLine("AutoTicket {0} ({1}) {2}", $"{options.AppName} {options.AppVersion}", options.Environment,
            $"{logEvent.Level}: {logEvent.RenderMessage().Replace('\n', ' ')}{source}{properties}");
    }
}
