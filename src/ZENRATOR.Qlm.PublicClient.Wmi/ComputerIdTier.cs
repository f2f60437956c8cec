/*
 * Labels which source the provider's computer id came from; two obsolete values are never
 * returned.
 */
using System;

namespace ZENRATOR.Qlm.PublicClient.Wmi
{
    /// <summary>Which tier <see cref="WmiComputerIdProvider.GetComputerId"/> resolved from.</summary>
    public enum ComputerIdTier
    {
        /// <summary>
        /// Used even when only some of the baseboard, BIOS and C: serials are present.
        /// </summary>
        WmiHardware = 1,
        NativeMachineGuid = 2,
        [Obsolete("Never produced any more -- the persisted-GUID tier (machine-id.dat) was removed entirely 2026-08-25.")]
        PersistedGuid = 3,
        MachineNameFallback = 4,
        [Obsolete("Never produced any more -- the emitted-id lock was removed entirely 2026-08-25.")]
        Pinned = 5
    }
}
