/*
 * The CPU and GPU names, installed RAM and the largest adapter's video memory, in MB. Detect reads
 * them from the Windows registry; a value it cannot read stays empty or zero.
 */
using Microsoft.Win32;

namespace TorveLio;

internal sealed record PcHardware(string Cpu, string Gpu, long RamMb, long VramMb)
{
    const string Adapters = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    internal static PcHardware Detect()
    {
        using var processor = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        var cpu = (processor?.GetValue("ProcessorNameString") as string)?.Trim() ?? "";
        // Each numbered subkey of the display class is one adapter; the one with most memory wins.
        var gpu = ""; long vram = 0;
        using var adapters = Registry.LocalMachine.OpenSubKey(Adapters);
        foreach (var name in adapters?.GetSubKeyNames().Where(name => name.All(char.IsAsciiDigit)) ?? [])
        {
            try
            {
                using var adapter = adapters!.OpenSubKey(name);
                if (adapter?.GetValue("DriverDesc") is not string description) continue;
                // Newer drivers write a QWORD; older ones a DWORD or four bytes that overflow past 4 GB.
                var memory = adapter.GetValue("HardwareInformation.qwMemorySize") is long large ? large
                    : adapter.GetValue("HardwareInformation.MemorySize") switch { int bytes => (uint)bytes, byte[] { Length: >= 4 } bytes => BitConverter.ToUInt32(bytes), _ => 0L };
                if (gpu.Length == 0 || memory > vram) { gpu = description; vram = memory; }
            }
            catch (System.Security.SecurityException) { }
        }
        return new(cpu, gpu, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576, vram / 1048576);
    }
}
