// Stand-in for the maker's LanvoTec.Serilog library: the program's Serilog set-up.
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace LanvoTec.Serilog;

public class LanvoTecLoggingConfig
{
    public bool FileLoggingEnabled { get; set; }
    /// <summary>Path of the text log; the date is added before the extension each day.</summary>
    public string FileLoggingFormat { get; set; } = "";
    public int FileLoggingRetainDays { get; set; } = 31;
    public bool JsonFileLoggingEnabled { get; set; }
    public string JsonFileLoggingFormat { get; set; } = "";
    /// <summary>The lowest level logged per namespace (source context prefix).</summary>
    public Dictionary<string, LogEventLevel> NamespaceFilters { get; } = new();

    /// <summary>The configuration of the running program, for the log upload.</summary>
    public static LanvoTecLoggingConfig? Current { get; internal set; }
}

public static class LanvoTecLoggingExtensions
{
    /// <summary>
    /// Sets Serilog's Log.Logger with the log context, the console and the configured daily text
    /// and JSON files, and makes it the host's logger.
    /// </summary>
    public static IHostBuilder UseLanvoTecLogging(this IHostBuilder hostBuilder, Action<LanvoTecLoggingConfig> configure)
    {
        var config = new LanvoTecLoggingConfig();
        configure(config);

        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.Console();
        foreach (var filter in config.NamespaceFilters)
            loggerConfiguration.MinimumLevel.Override(filter.Key, filter.Value);
        if (config.FileLoggingEnabled)
            loggerConfiguration.WriteTo.File(config.FileLoggingFormat, rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: config.FileLoggingRetainDays, shared: true);
        if (config.JsonFileLoggingEnabled)
            loggerConfiguration.WriteTo.File(new CompactJsonFormatter(), config.JsonFileLoggingFormat, rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: config.FileLoggingRetainDays, shared: true);

        Log.Logger = loggerConfiguration.CreateLogger();
        LanvoTecLoggingConfig.Current = config;
        return hostBuilder.UseSerilog();
    }
}
