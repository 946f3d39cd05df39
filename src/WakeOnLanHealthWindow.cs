/*
 * Shows a fixed-size window with one status row per setup step and a button that starts the
 * configurator process from WakeOnLanConfigurator.Start, passing it a fresh temp file path. A 500
 * ms timer then reads that file, where each "Step=value" line updates the matching row. Polling
 * stops, the button comes back and the file is deleted once the process has exited or the file
 * holds a "DONE=true" line. CheckAndFix sets the process and path that ReadProgress reads, and the
 * timer starts only after a successful start.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TorbeBex;

public sealed class WakeOnLanHealthWindow : Window
{
    private const string NotChecked = "Not checked yet";

    /// <summary>
    /// The first item is the key matched against progress lines and the second is the row text;
    /// rows appear in array order.
    /// </summary>
    private static readonly (string Step, string Label)[] Steps =
    [
        ("FastStartup", "Fast Startup disabled"),
        ("IcmpFirewall", "Ping (ICMP) allowed through the firewall"),
        ("WakeOnMagicPacket", "Wake on Magic Packet enabled"),
    ];

    private readonly Dictionary<string, TextBlock> _statuses = [];
    private readonly Button _button = new()
    {
        Content = "Check and fix",
        Padding = new Thickness(12, 4, 12, 4),
        Margin = new Thickness(0, 12, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    private readonly TextBlock _message = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Set by CheckAndFix and read by ReadProgress, which assumes both are set because the timer
    /// only runs after a start.
    /// </summary>
    private Process? _process;
    private string? _progressPath;

    public WakeOnLanHealthWindow()
    {
        Title = "Wake on LAN Health";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = "Sets this PC up so that it can be woken over the network. Asks for administrator rights.",
            Margin = new Thickness(0, 0, 0, 12),
        });
        foreach (var (step, label) in Steps)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = label, Width = 280 });
            _statuses[step] = new TextBlock { Text = NotChecked };
            row.Children.Add(_statuses[step]);
            panel.Children.Add(row);
        }
        _button.Click += (_, _) => CheckAndFix();
        panel.Children.Add(_button);
        panel.Children.Add(_message);
        Content = panel;

        _timer.Tick += (_, _) => ReadProgress();
    }

    private void CheckAndFix()
    {
        // Clears results left from an earlier run before the new one starts.
        foreach (var status in _statuses.Values) status.Text = NotChecked;
        _message.Text = "";
        // A new GUID per run keeps a leftover file from an earlier run from being read.
        _progressPath = Path.Combine(Path.GetTempPath(), $"draledor-wol-{Guid.NewGuid():N}.txt");
        try
        {
            _process = WakeOnLanConfigurator.Start(_progressPath);
        }
        catch (Win32Exception)
        {
            // The button and timer are left untouched, so another attempt can be made at once.
            _message.Text = "The setup was cancelled.";
            return;
        }
        // Disabled while running so a second run can't swap the process and path the timer is
        // reading.
        _button.IsEnabled = false;
        _timer.Start();
    }

    private void ReadProgress()
    {
        // Exit is sampled before the read, so lines written before exit are in this read and the
        // last tick shows every result.
        var exited = _process!.HasExited;
        string[] lines;
        // A missing or locked file counts as no lines; the next tick tries again.
        try { lines = File.ReadAllLines(_progressPath!); }
        catch (IOException) { lines = []; }

        foreach (var line in lines)
        {
            // Splits at the first '=' only, so "WakeOnMagicPacket=ok" shows "OK"; keys not in the
            // table, such as DONE, are skipped and unknown values are shown as written.
            var parts = line.Split('=', 2);
            if (parts.Length == 2 && _statuses.TryGetValue(parts[0], out var status))
            {
                status.Text = parts[1] switch
                {
                    "ok" => "OK",
                    "failed" => "Failed",
                    "na" => "Not applicable (no wired adapter)",
                    _ => parts[1],
                };
            }
        }
        if (!exited && !lines.Contains("DONE=true")) return;

        _timer.Stop();
        _button.IsEnabled = true;
        // Failing to delete the temp file is ignored.
        try { File.Delete(_progressPath!); } catch (IOException) { }
    }
}
