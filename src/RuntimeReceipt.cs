/*
 * Records an installed runtime's engine, vendor, tag, folder, executable path and hashes.
 */
namespace TorveLio;

public sealed record RuntimeReceipt(EngineChoice Engine, GpuVendor Vendor, string Tag,
    bool Preview, string FolderName, string ExeRelative, string ExeSha, string ArchiveSha);
