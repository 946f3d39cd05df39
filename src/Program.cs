/*
 * Chooses at startup between hosting the background worker as a Windows service and running the
 * WPF tray application. Service mode applies when the service control manager launched the process
 * or when the --service argument is present. Otherwise the tray app runs on the STA main thread
 * that WPF needs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;
using TorbeBex;

internal class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (WindowsServiceHelpers.IsWindowsService() || args.Contains("--service"))
        {
            RunAsService(args);
        }
        else
        {
            RunTrayApp();
        }
    }

    private static void RunTrayApp()
    {
        new TrayApp().Run();
    }

    private static void RunAsService(string[] args)
    {
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TorbeBex", "Logs", "log.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        // A new file starts each day, seven files are kept, and one file is capped at
        // 1024×1024×1024 = 1,073,741,824 bytes. The folder is the same one the tray menu's Open
        // Log Folder item shows.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(logPath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7)
            .CreateLogger();
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(opts => { opts.ServiceName = "TorbeBex"; })
            .UseSerilog()
            .ConfigureServices(services => { services.AddHostedService<Worker>(); })
            .Build()
            .Run();
    }
}
