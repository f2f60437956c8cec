using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ZENRATOR.Qlm.Contracts.Providers;

namespace ZENRATOR.Qlm.PublicClient.Wmi
{
    /// <summary>
    /// Hardware-derived computer-id provider, resolved in tiers:
    ///   1. WMI baseboard+BIOS+disk-C-serial fingerprint, hashed
    ///   2. Native Windows Registry MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography), hashed
    ///   3. Machine-name fallback, hashed
    ///
    /// The three WMI components (BaseBoard, BIOS, disk C: volume serial) are individually optional -- older/VM hardware
    /// can return blank for one or more. We hash present components and fall back to MachineGuid only if ALL are blank,
    /// which keeps the provider working on virtualised/headless installs.
    ///
    /// The resolved id is cached for the life of the provider instance; resolution is thread-safe.
    /// </summary>
    public sealed class WmiComputerIdProvider : IComputerIdProvider
    {
        private readonly object _gate = new object();
        private readonly System.Func<string?> _wmiFingerprint;
        private readonly System.Func<string?> _machineGuid;
        private readonly System.Func<string?> _machineName;
        private readonly System.Action<string>? _warn;
        private string? _cachedId;
        private ComputerIdTier? _resolvedTier;

        [DllImport("advapi32.dll", EntryPoint = "RegGetValueW", CharSet = CharSet.Unicode)]
        private static extern int RegGetValueW(
            nuint hkey, string lpSubKey, string lpValue,
            uint dwFlags, out uint pdwType, byte[]? pvData, ref uint pcbData);

        /// <summary>
        /// Which tier the current <c>GetComputerId()</c> call resolved from. Lets callers and tests distinguish a
        /// Tier-1 (WMI hardware fingerprint) result from a Tier-2 (MachineGuid) / Tier-3 (machine-name) fallback
        /// without this needing to be a public data contract of the id string itself. Read under the same lock as
        /// the id resolution itself.
        /// </summary>
        public ComputerIdTier? ResolvedTier
        {
            get { lock (_gate) { return _resolvedTier; } }
        }

        /// <summary>Production constructor -- real WMI/registry sources, warnings swallowed.</summary>
        public WmiComputerIdProvider() : this(warn: null)
        {
        }

        /// <summary>Production constructor with a diagnostic sink for the rare partial-fingerprint warning.</summary>
        public WmiComputerIdProvider(System.Action<string>? warn)
            : this(
                wmiFingerprint: DefaultWmiFingerprint,
                machineGuid: DefaultMachineGuid,
                machineName: DefaultMachineName,
                warn: warn)
        {
        }

        /// <summary>Test seam: every hardware/registry source and the warning sink is injectable.</summary>
        internal WmiComputerIdProvider(
            System.Func<string?> wmiFingerprint,
            System.Func<string?> machineGuid,
            System.Func<string?> machineName,
            System.Action<string>? warn = null)
        {
            _wmiFingerprint = wmiFingerprint ?? throw new System.ArgumentNullException(nameof(wmiFingerprint));
            _machineGuid = machineGuid ?? throw new System.ArgumentNullException(nameof(machineGuid));
            _machineName = machineName ?? throw new System.ArgumentNullException(nameof(machineName));
            _warn = warn;
        }

        /// <inheritdoc />
        public string GetComputerId()
        {
            lock (_gate)
            {
                // Hash20 never returns an empty string, so the first resolution sticks. Id and
                // tier stay fixed for the instance's lifetime, even if a WMI component appears
                // later.
                if (!string.IsNullOrEmpty(_cachedId))
                {
                    return _cachedId!;
                }

                _cachedId = Resolve();
                return _cachedId;
            }
        }

        /// <inheritdoc />
        public void Prime()
        {
            try
            {
                // This forces resolution early. The lock plus cache means later GetComputerId
                // calls only read.
                GetComputerId();
            }
            catch (System.Exception)
            {
                // Prime() must never throw into the caller's context, even if an injected source does throw.
            }
        }

        private string Resolve()
        {
            (string id, bool complete, ComputerIdTier tier) = ResolveFromTiers();
            // This is written inside GetComputerId's lock, so ResolvedTier stays null until the
            // first resolution.
            _resolvedTier = tier;
            return id;
        }

        /// <summary>
        /// Kept for source compatibility; resolves the id through the tiers without touching the cache and returns
        /// an empty string if resolution fails.
        /// </summary>
        [System.Obsolete("The emitted-id lock this method bypassed was removed entirely in 1.6.0 -- there is no pin left to bypass. " +
                         "Call GetComputerId() instead; it now does exactly the same thing.")]
        public string ResolveUnpinnedCandidateId()
        {
            try
            {
                // This bypasses the cache and leaves ResolvedTier untouched, so every call queries
                // the sources again.
                return ResolveFromTiers().id;
            }
            catch (System.Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>Tier 1 -> Tier 2 -> Tier 3, returning the id AND which tier produced it together.</summary>
        private (string id, bool complete, ComputerIdTier tier) ResolveFromTiers()
        {
            // Tier 1: WMI hardware fingerprint. Carries the COMPLETE flag.
            string? fingerprint = SafeInvoke(_wmiFingerprint);
            if (!string.IsNullOrEmpty(fingerprint))
            {
                // A partial fingerprint is still used, and the tier stays WmiHardware. Only the
                // warning tells it apart.
                bool complete = IsCompleteFingerprint(fingerprint!);
                if (!complete)
                {
                    SafeWarn("ComputerID: PARTIAL Tier-1 WMI read (one or more of BaseBoard/BIOS/Volume serial blank while others present); using it as the hardware id, as the V26 derivation did. If a component is only intermittently blank the id will differ between launches.");
                }

                return (Hash20(fingerprint!), complete, ComputerIdTier.WmiHardware);
            }

            // Tier 2: native MachineGuid.
            string? machineGuid = SafeInvoke(_machineGuid);
            if (!string.IsNullOrEmpty(machineGuid))
            {
                // The prefix keeps tier 2 and tier 3 inputs distinct, so a MachineGuid and a
                // machine name with the same text hash differently.
                return (Hash20("machine-guid:" + machineGuid!), false, ComputerIdTier.NativeMachineGuid);
            }

            string? machineName = SafeInvoke(_machineName);
            // When the name is blank or unreadable, every such host gets the same "unknown" id.
            return (Hash20("machine-name:" + (string.IsNullOrEmpty(machineName) ? "unknown" : machineName!)), false,
                ComputerIdTier.MachineNameFallback);
        }

        /// <summary>
        /// "Complete" = all three WMI components are present (BaseBoard serial + BIOS serial + C: volume serial). This
        /// is the designed normal state. A non-complete but non-empty fingerprint is a PARTIAL read -- still used as
        /// the id (it is a deterministic hash of the components that ARE present) but surfaced as a warning so a host
        /// that is INTERMITTENTLY partial does not silently drift launch to launch.
        /// </summary>
        private static bool IsCompleteFingerprint(string fingerprint)
        {
            // A serial that itself contains '|' gives more than three parts and counts as partial.
            // For example, "A||C" splits to ["A","","C"], which is also partial.
            string[] parts = fingerprint.Split('|');
            return parts.Length == 3
                   && !string.IsNullOrEmpty(parts[0]) && !string.IsNullOrEmpty(parts[1]) && !string.IsNullOrEmpty(parts[2]);
        }

        /// <summary>
        /// Reads the three WMI components directly and joins them as "baseboard|bios|volume".
        /// Returns null when ALL three are blank or the query fails, which is the signal to fall through to the
        /// MachineGuid tier without ever throwing -- WMI is not guaranteed to be available/accessible in every host
        /// context.
        /// </summary>
        private static string? DefaultWmiFingerprint()
        {
            try
            {
                string? baseboard = QueryFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
                string? bios = QueryFirst("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
                string? volume = QueryFirst(
                    "SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='C:'", "VolumeSerialNumber");

                // Only an all-blank read falls through. One non-blank component is enough for tier
                // 1.
                if (string.IsNullOrEmpty(baseboard) && string.IsNullOrEmpty(bios) && string.IsNullOrEmpty(volume))
                {
                    return null;
                }

                // Blank components stay as empty segments, for example "|B1|C1", so each value
                // keeps its position and the same set of components always hashes the same.
                return $"{baseboard}|{bios}|{volume}";
            }
            catch (System.Exception)
            {
                // WMI query failure is a designed-in Tier-1 miss, not an error -- fall through to the MachineGuid
                // tier rather than propagating.
                return null;
            }
        }

        /// <summary>
        /// Native HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid. Windows generates this once per OS install.
        /// Returns null when the value is absent, unreadable or blank.
        /// </summary>
        private static string? DefaultMachineGuid()
        {
            try
            {
                // This restricts the read to REG_SZ. A value stored as another type makes the call
                // fail, which yields null.
                const uint RRF_RT_REG_SZ     = 0x00000002u;

                uint size = 0;
                // With a null buffer, this first call only reports the required size in bytes,
                // including the terminating null.
                int err = RegGetValueW(
                    0x80000002u, @"SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", RRF_RT_REG_SZ, out _, null, ref size);
                if (err != 0 || size == 0)
                {
                    return null; // permission denied or key absent
                }

                byte[] buffer = new byte[size];
                // If the value grew between the two calls, this fails and tier 2 is skipped.
                err = RegGetValueW(
                    0x80000002u, @"SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", RRF_RT_REG_SZ, out _, buffer, ref size);
                if (err != 0)
                {
                    return null;
                }

                // The size is in UTF-16 bytes, so 36 characters plus the terminator is 74 bytes.
                // The trailing null is trimmed off.
                string guid = Encoding.Unicode.GetString(buffer, 0, (int)size).TrimEnd('\0').Trim();
                return string.IsNullOrEmpty(guid) ? null : guid;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>Machine name used by the tier-3 fallback; null if it cannot be read.</summary>
        private static string? DefaultMachineName()
        {
            try
            {
                return System.Environment.MachineName;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private static string? QueryFirst(string wql, string column)
        {
            using (var searcher = new ManagementObjectSearcher(wql))
            using (var results = searcher.Get())
            {
                // Blank rows are skipped, and the first non-blank value wins. Each row is disposed
                // as it is visited.
                foreach (ManagementObject row in results.Cast<ManagementObject>())
                {
                    using (row)
                    {
                        string? raw = row[column]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(raw))
                        {
                            return raw;
                        }
                    }
                }

                // This returns empty rather than null. The caller's IsNullOrEmpty checks treat
                // both the same way.
                return string.Empty;
            }
        }

        /// <summary>
        /// An exception from any source becomes null, so resolution falls through to the next tier
        /// instead of throwing.
        /// </summary>
        private static string? SafeInvoke(System.Func<string?> source)
        {
            try
            {
                return source();
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        private void SafeWarn(string message)
        {
            if (_warn == null)
            {
                return;
            }

            try
            {
                // This runs inside GetComputerId's lock. A slow sink delays every caller waiting
                // on the id.
                _warn(message);
            }
            catch (System.Exception)
            {
                // A warning sink failure must never break the id resolution itself.
            }
        }

        private static string Hash20(string raw)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // SHA-256 gives 32 bytes, which is 64 hex characters. Keeping the first 20 keeps
                // 80 bits.
                return ToHexUpper(hash).Substring(0, 20);
            }
        }

        private static string ToHexUpper(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // Invariant culture and "X2" give two uppercase digits per byte, so 0x0A becomes
                // "0A" on any locale.
                sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }
    }
}
