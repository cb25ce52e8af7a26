/*
 * Names the GPU maker whose runtime package is downloaded.
 */
namespace TorveLio;

public enum GpuVendor { Nvidia, Amd, Intel }
