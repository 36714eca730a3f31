/*
 * Entry point that parses command-line options and runs the web host. On Windows, when neither a
 * debugger nor the console flag is present, it runs as a Windows service; otherwise it runs as a
 * console app, with systemd integration on Linux. The parsed options are kept in a static property
 * that Startup copies into the options system. The process returns 0 after a normal stop and 1 on
 * parse errors or any exception from the host.
 */
using System;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommandLine;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using LanvoTec.RunAsService;
using LanvoTec.Serilog;
using LanvoTec.Utils;

namespace LanvoTec.BlobService.Client
{
    /// <summary>
    /// Command-line options; the property initializers repeat the Default values, so an instance
    /// created by the options system has the same defaults even when no parsed options are copied
    /// in.
    /// </summary>
    public class ApplicationOptions
    {
        [Option('c', "console", Required = false, Default = false, HelpText = "Define this flag if the application should be run in console mode")]
        public bool IsConsoleApplication { get; set; }
        [Option('d', "debug", Required = false, Default = false, HelpText = "Define this flag if the application should be run in debug mode")]
        public bool Debug { get; set; }
        [Option('b', "blobTransferUrl", Default = "/ws/blobtransfer")]
        public string BlobTransferUrl { get; set; } = "/ws/blobtransfer";
        [Option('e', "deDupStoreUrl", Default = "/ws/dedupstore")]
        public string DeDupStoreUrl { get; set; } = "/ws/dedupstore";
        [Option('s', "deDupStoreDatabase", Default = "SyncDataStorage")]
        public string DeDupStoreDatabase { get; set; } = "SyncDataStorage";
    }
    public class Program
    {
        public static bool IsService { get; private set; }
        public static ApplicationOptions ApplicationOptions { get; private set; }
        /// <summary>
        /// MapResult sends a successful parse to Run and any parse error to HandleParseErrors.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            var exitCode = await Parser.Default.ParseArguments<ApplicationOptions>(args)
                .MapResult((ApplicationOptions options) => Run(options), errors => HandleParseErrors(errors));
            return exitCode;
        }

        static async Task<int> Run(ApplicationOptions options)
        {
            // Decides service mode; GetContentRoot depends on it, so it must be set before the
            // content root is used below.
            IsService = (!System.Diagnostics.Debugger.IsAttached && !options.IsConsoleApplication);
            // Set before the host is built, because Startup reads it while configuring services.
            ApplicationOptions = options;
            try
            {
                // In service mode this moves the working directory to the executable's folder, so
                // relative paths resolve next to it; in console mode the directory is unchanged.
                System.IO.Directory.SetCurrentDirectory(GetContentRoot());
                var hostBuilder = CreateHostBuilder();
                // Service mode on other platforms falls through to RunConsoleAsync.
                if (IsService && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    await hostBuilder.RunServiceAsync(ServiceInfoHelper.GetServiceInfo("LanvoTec.BlobService.Client", Assembly.GetExecutingAssembly()));
                }
                else
                {
                    await hostBuilder.RunConsoleAsync();
                }

                return 0;
            }
            catch (Exception)
            {
                // Host failures are turned into exit code 1 without being logged here.
                return 1;
            }
        }

        /// <summary>
        /// The parser reports the errors itself by default; this only supplies the exit code.
        /// </summary>
        static Task<int> HandleParseErrors(System.Collections.Generic.IEnumerable<Error> errors)
        {
            return Task.FromResult(1);
        }

        /// <summary>
        /// Sets the content root, file and JSON log locations, Kestrel with Startup, and on Linux
        /// systemd integration.
        /// </summary>
        public static IHostBuilder CreateHostBuilder()
        {
            var hostBuilder = Host.CreateDefaultBuilder()
                .UseContentRoot(GetContentRoot())
                .ConfigureAppConfiguration((context, config) =>
                {
                    var builtConfig = config.Build();
                    var newConfig = new ConfigurationBuilder();
                    newConfig.AddEnvironmentVariables();
                    newConfig.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                    newConfig.AddJsonFile("appsettings.Development.json", optional: true, reloadOnChange: true);
                    newConfig.AddConfiguration(newConfig.Build());
                })
                .UseLanvoTecLogging(config =>
                {
                    config.FileLoggingEnabled = true;
                    config.FileLoggingFormat = System.IO.Path.Combine(GetContentRoot(), "logs", "LanvoTec-BlobStore-Client-.log");
                    // Text log files older than 31 days are kept out of retention; JSON logs go to
                    // logs/json under the content root.
                    config.FileLoggingRetainDays = 31;
                    config.JsonFileLoggingEnabled = true;
                    config.JsonFileLoggingFormat = System.IO.Path.Combine(GetContentRoot(), System.IO.Path.Combine("logs", "json"), "LanvoTec-BlobStore-Client-.log");
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                    webBuilder.UseUrls();
                    webBuilder.UseKestrel();
                });

            // For linux, configure systemd
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                hostBuilder.UseSystemd();
            }

            return hostBuilder;
        }

        /// <summary>
        /// Service mode uses the folder of the running executable, console mode the current working
        /// directory.
        /// </summary>
        internal static string GetContentRoot()
        {
            if (IsService)
            {
                return System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            }
            else
            {
                return System.IO.Directory.GetCurrentDirectory();
            }
        }
    }
}
