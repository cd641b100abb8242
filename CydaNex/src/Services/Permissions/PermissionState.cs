/*
 * Bit flags that record, for each permission, whether it was requested and whether it is enabled.
 * The values combine in one byte, so Storage requested and enabled together is 3.
 */
using System;

namespace CydaNex.Services.Permissions
{
    [Flags]
    public enum PermissionState : byte
    {
        None = 0,
        StorageRequested = 1,
        StorageEnabled = 2,
        LocationRequested = 4,
        LocationEnabled = 8,
        LocationAlwaysRequested = 16,
        LocationAlwaysEnabled = 32,
    }
}
