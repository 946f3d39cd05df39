/*
 * Applies Wake on LAN prerequisites by writing a PowerShell script to a temp file and running it
 * elevated. The script disables Fast Startup, ensures an inbound ICMPv4 echo firewall rule is
 * enabled, and turns on magic-packet wake for physical 802.3 adapters. It reports progress by
 * appending lines to a file the caller chooses. Start returns the process at once, and a
 * background task deletes the script after it exits.
 */
using System.Diagnostics;
using System.IO;

namespace TorbeBex;

public static class WakeOnLanConfigurator
{
    /// <summary>
    /// Each step runs in its own try/catch and appends "Step=status" (ok, failed or na) to the
    /// progress file, so one failing step doesn't stop the rest; "DONE=true" is appended last.
    /// Settings that are already correct are reported ok without changes. In the magic-packet step,
    /// if any adapter already has *WakeOnMagicPacket set to 1, no adapter is written. Individual
    /// writes use SilentlyContinue, so their errors don't turn that step into failed. Start
    /// replaces PROGRESS_PATH before the script is saved.
    /// </summary>
    private const string ScriptTemplate = """
        $progressFile = 'PROGRESS_PATH'

        function Write-Step([string]$step, [string]$status) {
            Add-Content -Path $progressFile -Value "$step=$status"
        }

        # Step 1: Disable Windows Fast Startup
        try {
            $current = (Get-ItemProperty `
                -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Power' `
                -Name 'HiberbootEnabled' -EA SilentlyContinue).HiberbootEnabled
            if ($current -eq 0) {
                Write-Step 'FastStartup' 'ok'
            } else {
                Set-ItemProperty `
                    -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Power' `
                    -Name 'HiberbootEnabled' -Value 0 -Type DWord -Force
                Write-Step 'FastStartup' 'ok'
            }
        } catch {
            Write-Step 'FastStartup' 'failed'
        }

        # Step 2: Allow ICMP pings through Windows Firewall
        try {
            $rule = Get-NetFirewallRule -DisplayName 'ICMP Allow incoming V4 echo request' -EA SilentlyContinue
            if ($rule -and $rule.Enabled -eq 'True') {
                Write-Step 'IcmpFirewall' 'ok'
            } else {
                $existing = netsh advfirewall firewall show rule name="ICMP Allow incoming V4 echo request" 2>&1
                if ($existing -notmatch 'Rule Name') {
                    netsh advfirewall firewall add rule `
                        name="ICMP Allow incoming V4 echo request" `
                        protocol=icmpv4:8,any dir=in action=allow | Out-Null
                } else {
                    netsh advfirewall firewall set rule `
                        name="ICMP Allow incoming V4 echo request" new enable=yes | Out-Null
                }
                Write-Step 'IcmpFirewall' 'ok'
            }
        } catch {
            Write-Step 'IcmpFirewall' 'failed'
        }

        # Helper: find an adapter's registry class key by its NetCfgInstanceId
        $classRoot = 'HKLM:\SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}'
        function Get-AdapterKey($adapter) {
            Get-ChildItem $classRoot -EA SilentlyContinue | Where-Object {
                (Get-ItemProperty $_.PSPath -Name NetCfgInstanceId -EA SilentlyContinue).NetCfgInstanceId -eq $adapter.DeviceID
            } | Select-Object -First 1 -ExpandProperty PSPath
        }

        $adapters = @(Get-NetAdapter -Physical | Where-Object { $_.MediaType -eq '802.3' })

        # Step 3: Enable Wake on Magic Packet — skip if already set, otherwise write to registry
        try {
            if ($adapters.Count -eq 0) {
                Write-Step 'WakeOnMagicPacket' 'na'
            } else {
                $alreadyEnabled = $false
                foreach ($a in $adapters) {
                    $k = Get-AdapterKey $a
                    if ($k) {
                        $v = (Get-ItemProperty $k -Name '*WakeOnMagicPacket' -EA SilentlyContinue).'*WakeOnMagicPacket'
                        if ("$v" -eq '1') { $alreadyEnabled = $true; break }
                    }
                }
                if ($alreadyEnabled) {
                    Write-Step 'WakeOnMagicPacket' 'ok'
                } else {
                    foreach ($adapter in $adapters) {
                        $key = Get-AdapterKey $adapter
                        if ($key) {
                            Set-ItemProperty $key -Name '*WakeOnMagicPacket'        -Value '1' -EA SilentlyContinue
                            Set-ItemProperty $key -Name '*PME'                      -Value '1' -EA SilentlyContinue
                            Set-ItemProperty $key -Name '*WakeOnMagicPacketFromS5'  -Value '1' -EA SilentlyContinue
                        }
                        Set-NetAdapterAdvancedProperty -Name $adapter.Name -RegistryKeyword '*WakeOnMagicPacket'        -RegistryValue 1 -EA SilentlyContinue
                        Set-NetAdapterAdvancedProperty -Name $adapter.Name -RegistryKeyword '*PME'                     -RegistryValue 1 -EA SilentlyContinue
                        Set-NetAdapterAdvancedProperty -Name $adapter.Name -RegistryKeyword '*WakeOnMagicPacketFromS5' -RegistryValue 1 -EA SilentlyContinue
                    }
                    Write-Step 'WakeOnMagicPacket' 'ok'
                }
            }
        } catch {
            Write-Step 'WakeOnMagicPacket' 'failed'
        }

        Write-Step 'DONE' 'true'
        """;

    public static Process Start(string progressPath)
    {
        // Doubling single quotes keeps the path valid inside the script's single-quoted literal;
        // for example, C:\it's\p.txt becomes 'C:\it''s\p.txt'.
        var script = ScriptTemplate.Replace("PROGRESS_PATH", progressPath.Replace("'", "''"));

        // The N format gives 32 hex digits without dashes, so concurrent runs write distinct
        // script files.
        var scriptPath = Path.Combine(Path.GetTempPath(), $"draledor-wol-{Guid.NewGuid():N}.ps1");
        File.WriteAllText(scriptPath, script);

        // The runas verb only takes effect with shell execution, hence UseShellExecute. Declining
        // the elevation prompt makes Process.Start throw to the caller.
        var psi = new ProcessStartInfo
        {
            FileName               = "powershell.exe",
            Arguments              = $"-NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"",
            Verb                   = "runas",   // triggers UAC
            UseShellExecute        = true,
            WindowStyle            = ProcessWindowStyle.Hidden,
        };

        var process = Process.Start(psi)!;
        // Not awaited, so the caller gets the process immediately. The temp script is removed once
        // PowerShell exits, and a failed delete is ignored.
        _ = Task.Run(async () =>
        {
            await process.WaitForExitAsync();
            try { File.Delete(scriptPath); } catch { }
        });

        return process;
    }
}
