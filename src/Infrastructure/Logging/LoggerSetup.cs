using Serilog;

namespace Welvedex.Infrastructure.Logging;

/// <summary>
/// Construit le logger Serilog du launcher.
/// </summary>
public static class LoggerSetup
{
    /// <summary>
    /// Writes one file a day into logsDirectory, resolved against the program's folder.
    /// </summary>
    public static ILogger CreateLogger(string logsDirectory)
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, logsDirectory, "launcher-.log");
        return new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(logPath, rollingInterval: RollingInterval.Day)
            .CreateLogger();
    }
}
