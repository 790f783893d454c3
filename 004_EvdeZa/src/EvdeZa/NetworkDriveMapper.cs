/*
 * Applies one user setting to a drive letter: depending on flags in the setting's data, it removes
 * a network mapping, maps a network path, or only stores a display label. Mapping and removal go
 * through a COM object created from a ProgID and invoked by reflection. That object's drive list
 * is read as alternating drive/path pairs to detect an existing mapping, and each such object is
 * released in a finally block. New mappings pass through a retry loop that waits for the drive to
 * appear on disk before notifying the shell, and labels are written as a string value under the
 * current user's registry hive. Outcomes are reported through the event log; mapping and removal
 * failures are rethrown up to ApplyDriveSettings, which logs them as a warning and absorbs them.
 */
using System;
using System.Runtime.InteropServices;

namespace EvdeZa
{
    /// <summary>
    /// Keeps no state besides the retry constants; each mapping, removal or provider lookup creates
    /// and releases its own COM object.
    /// </summary>
    internal static class NetworkDriveMapper
    {


        // Constants for number of retries attempts and time in milliseconds before another retry attempt
        private const int MaxRetries = 4;
        /// <summary>
        /// Entry n of RetryDelays is the pause before attempt n + 1, because RobustMapDrive sleeps
        /// RetryDelays[attempt - 1]; with MaxRetries = 4 there are five attempts in total, and the
        /// first runs without delay.
        /// </summary>
        private const int FirstRetryDelay = 1500;
        private const int SecondRetryDelay = 10000;
        private const int ThirdRetryDelay = 500;
        private const int FourthRetryDelay = 256;
        private const int FinalRetryDelayMinutes = 5;
        /// <summary>
        /// The last entry converts minutes to the milliseconds Thread.Sleep expects: 5 * 60 * 1000
        /// = 300000.
        /// </summary>
        private static readonly int[] RetryDelays = { FirstRetryDelay, SecondRetryDelay, ThirdRetryDelay, FourthRetryDelay, FinalRetryDelayMinutes * 60 * 1000 };

        // ======================
        // CORE NETWORK DRIVE FUNCTIONS
        // ======================
        // Native Windows API for shell change notification
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// The remove flag is tested before the empty-drive-letter guard, so removal requests reach
        /// RemoveNetworkDrive even with an empty letter. Any exception raised here, including those
        /// rethrown by mapping or removal, is logged as a warning and not passed to the caller.
        /// </summary>
        internal static void ApplyDriveSettings(UserSettingExecutionData ItemConfig)
        {
            try
            {
                string driveLetter = ItemConfig.Data[ResourceStringTable.LookupString(9701)];
                bool labelOnly = Convert.ToBoolean(ItemConfig.Data[ResourceStringTable.LookupString(8844)]);

                if (Convert.ToBoolean(ItemConfig.Data[ResourceStringTable.LookupString(8895)]))
                {
                    // Stays null unless the setting supplies a non-empty path.
                    string? expectedNetworkPath = null;
                    // A missing or empty value leaves expectedNetworkPath null, which makes
                    // RemoveNetworkDrive skip its path comparison.
                    if (ItemConfig.Data.TryGetValue(ResourceStringTable.LookupString(9146), out var rawNetworkPath) && string.IsNullOrEmpty(rawNetworkPath) == false)
                        expectedNetworkPath = Environment.ExpandEnvironmentVariables(rawNetworkPath);
                    // Returning here keeps a removal request from also mapping or labeling the
                    // drive.
                    RemoveNetworkDrive(driveLetter, expectedNetworkPath);
                    return;
                }

                // Mapping and labeling need a drive letter; an empty one ends the call without any
                // log entry.
                if (string.IsNullOrEmpty(driveLetter)) return;

                string? networkPath = ItemConfig.Data[ResourceStringTable.LookupString(9193)];
                bool persistent = Convert.ToBoolean(ItemConfig.Data[ResourceStringTable.LookupString(8967)]);
                string? label = ItemConfig.Data[ResourceStringTable.LookupString(8989)];

                // Environment variables in both the path and the label are expanded before use, so
                // %USERNAME% inside a share path becomes the logged-on user's name.
                networkPath = Environment.ExpandEnvironmentVariables(networkPath!);
                label = Environment.ExpandEnvironmentVariables(label!);
                // When labelOnly is true, no mapping is attempted and only the registry label is
                // written for a drive that is expected to exist already.
                if (!labelOnly)
                    MapNetworkDrive(driveLetter, networkPath!, persistent, label!);
                else
                    SetVolumeLabel(driveLetter, label!);
            }
            catch (Exception ex)
            {
                // This catch is the outermost handler, so nothing from mapping, labeling or
                // removal escapes ApplyDriveSettings.
                EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(9021) + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
        }


        /// <summary>
        /// Builds the drive path passed to the shell by appending one of two suffixes, chosen by
        /// whether the letter already ends with a given string.
        /// </summary>
        private static void NotifyShellOfChange(string driveLetter)
        {
            // Every exception is swallowed, so a failed notification never turns a verified
            // mapping into a failure.
            try
            {
                // StringToHGlobalUni copies the path into unmanaged UTF-16 memory that the garbage
                // collector does not track, which is why the finally below must free it.
                IntPtr ptr = Marshal.StringToHGlobalUni(driveLetter.EndsWith(ResourceStringTable.LookupString(8218)) ? driveLetter + ResourceStringTable.LookupString(11930) : driveLetter + ResourceStringTable.LookupString(11933));
                try
                {
                    SHChangeNotify(0x00000100, 0x0005, ptr, IntPtr.Zero);
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Writes the label as a registry string value under a key derived from the drive's
        /// provider path. Each failure is logged as a warning and never rethrown, so a label
        /// problem cannot fail the mapping that called it.
        /// </summary>
        private static void SetVolumeLabel(string drive, string label)
        {
            try
            {
                // An empty label is logged as information, not treated as an error.
                if (string.IsNullOrEmpty(label))
                {
                    EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(11910) + drive + ResourceStringTable.LookupString(11949),
                        System.Diagnostics.EventLogEntryType.Information);
                    return;
                }

                // The suffix is added only when missing, so a letter passed with or without it
                // yields the same drive string.
                if (!drive.EndsWith(ResourceStringTable.LookupString(11971)))
                    drive += ResourceStringTable.LookupString(11971);

                // Wait until drive is accessible
                System.Threading.Thread.Sleep(IntLookup.pu(41));
                // The sleep above is a fixed wait, not a poll: this existence check runs once, and
                // a drive still absent ends the call with a warning.
                if (!System.IO.Directory.Exists(drive + ResourceStringTable.LookupString(11969)))
                {
                    EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(11983) + drive + ResourceStringTable.LookupString(11976),
                        System.Diagnostics.EventLogEntryType.Warning);
                    return;
                }

                // The lookup uses the suffixed drive string built above, not the caller's original
                // argument.
                string providerName = GetProviderName(drive);
                if (string.IsNullOrEmpty(providerName))
                {
                    EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(11797) + drive + ResourceStringTable.LookupString(11837),
                        System.Diagnostics.EventLogEntryType.Warning);
                    return;
                }

                // Each occurrence of one lookup string in the provider path is replaced by another
                // before the path is appended to the base key path.
                string cleanedPath = providerName.Replace(ResourceStringTable.LookupString(11969), ResourceStringTable.LookupString(11895));
                string registryPath = ResourceStringTable.LookupString(11893) + cleanedPath;

                // CreateSubKey opens the key if it exists or creates it, writable; a null result
                // skips the write without logging.
                using (var baseKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(registryPath, true))
                {
                    if (baseKey != null)
                    {
                        // SetValue overwrites any label previously stored under this value name.
                        baseKey.SetValue(ResourceStringTable.LookupString(12217), label, Microsoft.Win32.RegistryValueKind.String);
                        EventlogWriter.WriteEventLog(
                            ResourceStringTable.LookupString(11463) + label + ResourceStringTable.LookupString(11494) + drive +
                            ResourceStringTable.LookupString(11682) + providerName + ResourceStringTable.LookupString(11690),
                            System.Diagnostics.EventLogEntryType.Information);
                    }
                }

                
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(11688) + drive + ResourceStringTable.LookupString(11721) + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
        }





        // Gets the provider name for a mapped drive
        private static string? GetProviderName(string driveLetter)
        {
            // Returns the path mapped to driveLetter, or null when no pair matches, the collection
            // is missing, or any step throws (the error is then logged).
            try
            {
                // The null-forgiving operator only quiets the compiler; if no type is found,
                // CreateInstance fails and the catch below logs it.
                Type wshType = Type.GetTypeFromProgID(ResourceStringTable.LookupString(10927))!;
                object wsh = Activator.CreateInstance(wshType);
                try
                {
                    object networks = wshType.InvokeMember(ResourceStringTable.LookupString(10975), System.Reflection.BindingFlags.InvokeMethod, null, wsh, null);
                    if (networks != null)
                    {
                        var enumerable = networks as System.Collections.IEnumerable;
                        if (enumerable != null)
                        {
                            // Enumerate collection manually
                            var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(enumerable));
                            // The list alternates drive and path: for ["X:", "\\srv\a", "Y:",
                            // "\\srv\b"], indices 0 and 2 are drives and each path sits one index
                            // later; the i + 1 check covers an odd-length list.
                            for (int i = 0; i < list.Count; i += 2)
                            {
                                // Matching ignores case, so x: and X: name the same drive.
                                if (list[i].ToString().Equals(driveLetter, StringComparison.OrdinalIgnoreCase) && i + 1 < list.Count)
                                    return list[i + 1].ToString();
                            }
                        }
                    }
                }
                finally
                {
                    // Releasing in finally drops the COM reference on both return and throw.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wsh);
                }
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(10957) + driveLetter + ResourceStringTable.LookupString(10987) + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
            }
            return null;
        }

        /// <summary>
        /// Maps a network drive. Writes an event log entry if the drive already exists (persistent or not).
        /// </summary>
        private static void MapNetworkDrive(string driveLetter, string networkPath, bool connectAtLogon, string label)
        {
            // Unlike SetVolumeLabel, failures here are logged as errors and rethrown to
            // ApplyDriveSettings.
            try
            {
                Type wshType = Type.GetTypeFromProgID(ResourceStringTable.LookupString(10809))!;
                object wsh = Activator.CreateInstance(wshType);
                try
                {
                    // These two flags pick one of three outcomes below: the same mapping is kept,
                    // a different mapping is removed and then remapped, or no mapping exists and
                    // the drive is simply mapped.
                    bool exists = false;
                    bool pathMatches = false;
                    try
                    {
                        object networks = wshType.InvokeMember(ResourceStringTable.LookupString(10840), System.Reflection.BindingFlags.InvokeMethod, null, wsh, null);
                        if (networks != null)
                        {
                            var enumerable = networks as System.Collections.IEnumerable;
                            if (enumerable != null)
                            {
                                var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(enumerable));

                                for (int i = 0; i < list.Count; i += 2)
                                {
                                    if (list[i].ToString().Equals(driveLetter, StringComparison.OrdinalIgnoreCase))
                                    {
                                        exists = true;
                                        // A drive at the last index has no path entry; it counts
                                        // as existing with pathMatches left false, which forces a
                                        // remap.
                                        if (i + 1 >= list.Count) break;
                                        // The comparison ignores case but nothing else, so a
                                        // trailing backslash difference counts as a different path
                                        // and causes a remap, unlike the trimmed comparison in
                                        // RemoveNetworkDrive.
                                        pathMatches = list[i + 1].ToString().Equals(networkPath, StringComparison.OrdinalIgnoreCase);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Ignore enumeration error
                        exists = false;
                    }

                    // Check if we can reuse the existing mapping (path must match)
                    if (exists && pathMatches)
                    {
                        // A kept mapping is only logged; the label step after the finally block
                        // still runs.
                        EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(10864) + driveLetter + ResourceStringTable.LookupString(10848) + networkPath + ResourceStringTable.LookupString(11164),
                            System.Diagnostics.EventLogEntryType.Information);
                    }
                    else
                    {
                        // Remove existing mapping before re-mapping (different path or not existing)
                        if (exists)
                        {
                            try
                            {
                                // The drive and two true flags are passed positionally; a failure
                                // here is only logged, and mapping is still attempted afterwards.
                                wshType.InvokeMember(ResourceStringTable.LookupString(11144), System.Reflection.BindingFlags.InvokeMethod, null, wsh, new object[] { driveLetter, true, true });
                                EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(1713) + driveLetter + ResourceStringTable.LookupString(1567),
                                    System.Diagnostics.EventLogEntryType.Information);
                            }
                            catch (Exception ex)
                            {
                                EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(1595) + driveLetter + ResourceStringTable.LookupString(1925) + ex.Message,
                                    System.Diagnostics.EventLogEntryType.Warning);
                            }
                        }

                        // RobustMapDrive throws after its last failed attempt, which skips the
                        // label step and lands in the outer catch.
                        RobustMapDrive(wshType, wsh, driveLetter, networkPath, connectAtLogon);
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wsh);
                }
                // The label is applied after the COM object is released, for both a kept mapping
                // and a new one.
                if (!string.IsNullOrEmpty(label))
                    SetVolumeLabel(driveLetter, label);
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(3917) + driveLetter + ResourceStringTable.LookupString(3939) + networkPath + ResourceStringTable.LookupString(1925) + ex.Message, System.Diagnostics.EventLogEntryType.Error);
                // A bare throw keeps the original stack trace for ApplyDriveSettings.
                throw;
            }
        }

        // ======================
        // ROBUST DRIVE MAPPING FUNCTION
        // ======================
        private static void RobustMapDrive(Type wshType, object wsh, string driveLetter,
            string networkPath, bool connectAtLogon)
        {

            // Counts an attempt as successful only when VerifyDriveMapping sees the drive, so a
            // map call that returns without the drive appearing is handled like a thrown error.
            // Trace: attempt 0 runs at once, attempt 1 after RetryDelays[0] = 1500 ms, attempt 2
            // after 10000 ms, attempt 3 after 500 ms, attempt 4 after 256 ms.
            Exception? lastEx = null;

            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                try
                {
                    // Wait before retrying (not on first attempt)
                    if (attempt > 0)
                    {
                        System.Threading.Thread.Sleep(RetryDelays[attempt - 1]);
                        EventlogWriter.WriteEventLog(string.Format(ResourceStringTable.LookupString(3135), driveLetter, networkPath, attempt + 1, MaxRetries + 1),
                            System.Diagnostics.EventLogEntryType.Information);
                    }
                    // Create network drive mapping
                    wshType.InvokeMember(ResourceStringTable.LookupString(2100), System.Reflection.BindingFlags.InvokeMethod, null, wsh, new object[] { driveLetter, networkPath, connectAtLogon });
                    // This fixed pause comes before verification, on top of VerifyDriveMapping's
                    // own polling.
                    System.Threading.Thread.Sleep(IntLookup.pu(62));
                    // Verify the mapping
                    if (VerifyDriveMapping(driveLetter))
                    {
                        // The shell is notified only after verified success; the log suffix gives
                        // the 1-based attempt number when more than one attempt was needed.
                        NotifyShellOfChange(driveLetter);
                        EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(2175) + driveLetter + ResourceStringTable.LookupString(5877) + networkPath + (attempt > 0 ? string.Format(ResourceStringTable.LookupString(5872), attempt + 1) : ""),
                            System.Diagnostics.EventLogEntryType.Information);
                        return;
                    }
                    // A failed verification is stored in lastEx so the final message has a cause
                    // even when nothing threw.
                    lastEx = new Exception(ResourceStringTable.LookupString(5864) + driveLetter + ResourceStringTable.LookupString(5690));
                    // The retry notice is skipped on the last attempt because no further wait
                    // follows; RetryDelays[attempt] is exactly what the next iteration will sleep.
                    if (attempt < MaxRetries)
                    {
                        EventlogWriter.WriteEventLog(string.Format(ResourceStringTable.LookupString(6039), driveLetter, attempt + 1, MaxRetries + 1)
                            + string.Format(ResourceStringTable.LookupString(6058), RetryDelays[attempt] / IntLookup.pu(41)),
                            System.Diagnostics.EventLogEntryType.Information);
                    }
                }
                catch (Exception ex)
                {
                    // A thrown error replaces any earlier lastEx, so only the latest cause is
                    // kept.
                    lastEx = ex;
                    if (attempt < MaxRetries)
                    {
                        EventlogWriter.WriteEventLog(string.Format(ResourceStringTable.LookupString(6086), driveLetter, attempt + 1, MaxRetries + 1, ex.Message)
                            + string.Format(ResourceStringTable.LookupString(6058), RetryDelays[attempt] / IntLookup.pu(41)),
                            System.Diagnostics.EventLogEntryType.Information);
                    }
                }
            }

            // Each iteration either returns or sets lastEx, so here it holds the last attempt's
            // cause; it becomes the inner exception of the thrown one.
            string finalError = string.Format(ResourceStringTable.LookupString(5907), driveLetter, networkPath, MaxRetries + 1, lastEx?.Message);
            EventlogWriter.WriteEventLog(finalError, System.Diagnostics.EventLogEntryType.Error);
            throw new Exception(string.Format(ResourceStringTable.LookupString(5932), driveLetter, MaxRetries + 1, lastEx?.Message), lastEx);
        }
        // ======================
        // VERIFY DRIVE MAPPING
        // ======================
        private static bool VerifyDriveMapping(string driveLetter)
        {
            // Polls Directory.Exists on the drive path. Because i grows by the same amount each
            // sleep lasts, i tracks elapsed sleep time in milliseconds, and the loop returns false
            // once i reaches the IntLookup.pu(64) bound.
            var checkPath = driveLetter.EndsWith(ResourceStringTable.LookupString(6012)) ? driveLetter + ResourceStringTable.LookupString(5991) : driveLetter + ResourceStringTable.LookupString(6010);
            for (int i = 0; i < IntLookup.pu(64); i += IntLookup.pu(63))
            {
                try
                {
                    if (System.IO.Directory.Exists(checkPath))
                        return true;
                }
                catch
                {
                    // Ignore errors, just retry
                }

                System.Threading.Thread.Sleep(IntLookup.pu(63));
            }
            return false;
        }


        // ======================
        // REMOVE NETWORK DRIVE
        // ======================
        private static void RemoveNetworkDrive(string driveLetter, string? expectedNetworkPath = null)
        {
            // Disconnects driveLetter only when it is currently mapped and, if expectedNetworkPath
            // is given, mapped to that path; a missing drive or a different target is logged as
            // information and left alone. Errors outside enumeration are logged as errors and
            // rethrown.
            try
            {
                Type wshType = Type.GetTypeFromProgID(ResourceStringTable.LookupString(5989))!;
                object wsh = Activator.CreateInstance(wshType);
                try
                {
                    bool exists = false;
                    string? mappedPath = null;
                    try
                    {
                        object networks = wshType.InvokeMember(ResourceStringTable.LookupString(5269), System.Reflection.BindingFlags.InvokeMethod, null, wsh, null);
                        if (networks != null)
                        {
                            var enumerable = networks as System.Collections.IEnumerable;
                            if (enumerable != null)
                            {
                                var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<object>(enumerable));

                                for (int i = 0; i < list.Count; i += 2)
                                {
                                    if (list[i].ToString().Equals(driveLetter, StringComparison.OrdinalIgnoreCase))
                                    {
                                        exists = true;
                                        // mappedPath stays null when the drive is the last list
                                        // entry and has no path after it.
                                        mappedPath = i + 1 < list.Count ? list[i + 1].ToString() : null;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Ignore enumeration error
                        exists = false;
                    }
                    // Trailing backslashes are trimmed and case is ignored, so \\srv\share\ and
                    // \\SRV\share compare equal; a null mappedPath becomes an empty string and
                    // never matches the non-empty expected path the caller supplies.
                    if (exists)
                    {
                        //Don't remove if the existing mapping points to a different path - user setting may not
                        //reflect the intended environment so do not want to remove mappings to other targets.
                        if (expectedNetworkPath != null && string.Equals(
                                (mappedPath ?? "").TrimEnd('\\'), expectedNetworkPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) == false)
                        {
                            EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(5260) + driveLetter + ResourceStringTable.LookupString(5360) + mappedPath 
                                + ResourceStringTable.LookupString(5358) + expectedNetworkPath + ResourceStringTable.LookupString(5137),
                                System.Diagnostics.EventLogEntryType.Information);
                            return; // Don't interfere with the other mapping
                        }
                    }

                    if (exists)
                    {
                        // This uses the same positional drive-plus-two-true-flags removal call as
                        // MapNetworkDrive.
                        wshType.InvokeMember(ResourceStringTable.LookupString(5131), System.Reflection.BindingFlags.InvokeMethod, null, wsh, new object[] { driveLetter, true, true });
                        EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(5189) + driveLetter, System.Diagnostics.EventLogEntryType.Information);
                    }
                    else
                    {
                        // An absent drive is a no-op reported as information, not an error.
                        EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(5260) + driveLetter + ResourceStringTable.LookupString(5216), System.Diagnostics.EventLogEntryType.Information);
                    }
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wsh);
                }
            }
            catch (Exception ex)
            {
                EventlogWriter.WriteEventLog(ResourceStringTable.LookupString(5606) + driveLetter + ResourceStringTable.LookupString(5380) + ex.Message, System.Diagnostics.EventLogEntryType.Error);
                // The rethrown exception reaches ApplyDriveSettings, which records it as a
                // warning.
                throw;
            }
        }
    }
}
