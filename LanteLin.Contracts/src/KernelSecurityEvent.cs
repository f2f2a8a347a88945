/*
 * Value record for one kernel event with a fixed, sequential field layout.
 */
using System.Runtime.InteropServices;

namespace LanteLin.Contracts;

/// <summary>
/// Pack = 4 limits the struct's alignment to 4 bytes, so its size rounds to a multiple of 4 rather
/// than 8.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public readonly record struct KernelSecurityEvent(
    ulong Sequence,
    uint ProcessId,
    uint ParentProcessId,
    KernelEventKind Kind,
    uint Flags);
