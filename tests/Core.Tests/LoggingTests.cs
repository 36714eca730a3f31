/*
 * Tests the logging broker. Lines written through an ALog reach each registered reporter with
 * their run context: the console, a dated file, an ILogger, a Serilog logger and a TCP live log.
 * The broker and its level are shared by the process, so each test first sets the level it needs
 * through SetLevel, and tests that change it put Debug back at the end. Lines arrive after the log
 * call returns, so the tests poll for their output.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Garrato.CsUtils.Logging;
using Microsoft.Extensions.Logging;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Core.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Stores each line as the level name, a space and the formatted text; Debug and higher
        /// count as enabled.
        /// </summary>
        class ListLogger : ILogger
        {
            public ConcurrentQueue<string> lines = new();
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => logLevel >= Microsoft.Extensions.Logging.LogLevel.Debug;
            public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
                => lines.Enqueue(logLevel + " " + formatter(state, exception));
        }

        /// <summary>
        /// Keeps the raw Serilog events so their level, rendered message and properties can be
        /// checked.
        /// </summary>
        class ListSink : ILogEventSink
        {
            public ConcurrentQueue<LogEvent> events = new();
            public void Emit(LogEvent logEvent) => events.Enqueue(logEvent);
        }

        /// <summary>
        /// Every test that depends on the level calls this before logging.
        /// </summary>
        static async Task SetLevel(ALog.LogLevel level)
        {
            ALogBroker.SetLogLevel(level);
            // The broker applies the level after the send returns.
            await Task.Delay(200);
        }

        [Fact]
        public async Task LinesReachConsoleFileILoggerAndSerilog()
        {
            await SetLevel(ALog.LogLevel.Debug);
            var console = new StringWriter();
            var oldOut = Console.Out;
            // Console output goes into a StringWriter so the console reporter's text can be
            // searched, and the old writer is put back at the end.
            Console.SetOut(console);
            var dir = Path.Combine(Path.GetTempPath(), "alog" + Guid.NewGuid().ToString("N"));
            try
            {
                var ilogger = new ListLogger();
                var sink = new ListSink();
                var serilog = new Serilog.LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(sink).CreateLogger();
                // Each register call is expected to return a non-empty string.
                Assert.NotEqual("", await ALogBroker.RegisterConsoleReporterAsync(""));
                // Year, Month and Day in the pattern come from the UTC date, which the file check
                // below rebuilds without zero padding.
                Assert.NotEqual("", await ALogBroker.RegisterFileLoggerAsync(Path.Combine(dir, "log-{Year}-{Month}-{Day}.txt")));
                Assert.NotEqual("", await ALogBroker.RegisterAsync(ilogger));
                Assert.NotEqual("", await ALogBroker.RegisterAsync(serilog));

                var log = new ALog("Ctx");
                // The run context user=bob follows the line: text reporters append it as {user:
                // bob}, and Serilog gets it as a property.
                log.AddRunContext("user", "bob");
                log.LogWarning("Hello {name} number {n}", "world", 7);

                await TestUtil.Until(() => console.ToString().Contains("Hello world number 7"));
                // Console text shows the context in brackets before the message and the run
                // context after it.
                Assert.Contains("[Ctx] Hello world number 7 {user: bob}", console.ToString());
                var fileName = Path.Combine(dir, $"log-{DateTime.UtcNow.Year}-{DateTime.UtcNow.Month}-{DateTime.UtcNow.Day}.txt");
                // The file line carries the short level WRN just before the context.
                await TestUtil.Until(() => File.Exists(fileName) && File.ReadAllText(fileName).Contains("WRN][Ctx] Hello world number 7 {user: bob}"));
                // The ILogger line carries no run context.
                await TestUtil.Until(() => ilogger.lines.Contains("Warning [Ctx] Hello world number 7"));
                await TestUtil.Until(() => !sink.events.IsEmpty);
                sink.events.TryPeek(out var ev);
                Assert.Equal(LogEventLevel.Warning, ev.Level);
                // Serilog renders string arguments in quotes, so its text differs from the other
                // reporters' text, and the context name arrives as SourceContext.
                Assert.Equal("Hello \"world\" number 7", ev.RenderMessage());
                Assert.Equal("\"bob\"", ev.Properties["user"].ToString());
                Assert.Equal("\"Ctx\"", ev.Properties["SourceContext"].ToString());
            }
            finally
            {
                Console.SetOut(oldOut);
            }
        }

        [Fact]
        public async Task AFileReporterThatCannotWriteHoldsNoOtherReporter()
        {
            await SetLevel(ALog.LogLevel.Debug);
            // The log folder would lie under a regular file, so no line can be written.
            var blocker = Path.GetTempFileName();
            // Registration is expected to succeed even though the folder cannot be created.
            Assert.NotEqual("", await ALogBroker.RegisterFileLoggerAsync(Path.Combine(blocker, "logs", "app.log"), "Blocked"));
            var ilogger = new ListLogger();
            await ALogBroker.RegisterAsync(ilogger);

            // A dead reporter holds the broker a second for each line past its 100 queued ones.
            var log = new ALog("Blocked");
            for (int i = 0; i < 150; i++)
                log.LogWarning("line {0}", i);
            await TestUtil.Until(() => ilogger.lines.Contains("Warning [Blocked] line 149"), 20000);
            File.Delete(blocker);
        }

        [Fact]
        public async Task LevelFilterHolds()
        {
            var ilogger = new ListLogger();
            await ALogBroker.RegisterAsync(ilogger);
            // The ILogger is registered first and the level then raised to Warning, so Information
            // is dropped and Error is kept.
            await SetLevel(ALog.LogLevel.Warning);
            var log = new ALog("Filter");
            log.LogInformation("dropped line");
            log.LogError("kept line");
            await TestUtil.Until(() => ilogger.lines.Contains("Error [Filter] kept line"));
            Assert.DoesNotContain("Information [Filter] dropped line", ilogger.lines);
            // Debug is restored for the tests that follow.
            await SetLevel(ALog.LogLevel.Debug);
        }

        [Fact]
        public async Task TraceLinesArriveWithTheContextOfTheirTime()
        {
            var sink = new ListSink();
            await ALogBroker.RegisterAsync(new Serilog.LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(sink).CreateLogger());
            await SetLevel(ALog.LogLevel.Trace);
            var log = new ALog("Traced");
            // The context value changes to 2 right after the trace line, and the event must still
            // carry 1, the value when the line was written.
            log.AddRunContext("req", 1);
            log.LogTrace("first request");
            log.AddRunContext("req", 2);
            await TestUtil.Until(() => !sink.events.IsEmpty);
            sink.events.TryPeek(out var ev);
            // Trace arrives in Serilog at the Verbose level.
            Assert.Equal(LogEventLevel.Verbose, ev.Level);
            Assert.Equal("first request", ev.RenderMessage());
            Assert.Equal("1", ev.Properties["req"].ToString());
            await SetLevel(ALog.LogLevel.Debug);
        }

        [Fact]
        public async Task LiveLogReporterSendsLinesToTcpClient()
        {
            await SetLevel(ALog.LogLevel.Debug);
            int port = TestUtil.FreePort();
            // The live logger listens on this port for context "Live": the first line the client
            // reads must be the Live line, not the Other line logged just before it.
            Assert.NotEqual("", await ALogBroker.RegisterLiveLoggerAsync(port, "Live"));
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", port);
            // A short pause lets the reporter accept the client before any lines are logged.
            await Task.Delay(300);

            new ALog("Other").LogInformation("not for the live log");
            new ALog("Live").LogInformation("live {0}", 1);
            var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
            // The line ends with the short level INF, the context in brackets and the message
            // text.
            Assert.EndsWith("INF][Live] live 1", line);
        }
    }
}
