/*
 * Turns Windows power-setting broadcasts into display states and reports a wake when the display
 * returns after being seen off. It also holds the watchdog's settings and message models,
 * serialized with System.Text.Json. DisplayPowerNotification.TryRead decodes a notification's
 * setting pointer into a DisplayPowerState, which DisplayWakeTracker.Update consumes. On
 * AppConfig, the properties marked JsonIgnore are runtime-only state and are not persisted.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Diagnostics;
using WatchdogSystem;
using System.Text.Json.Serialization;
using System.IO.Pipes;
using System.Security.Principal;

namespace WatchdogSystem
{
    /// <summary>
    /// Reports a wake when the display turns on or dims after it has been seen off.
    /// </summary>
    internal sealed class DisplayWakeTracker
    {
        /// <summary>
        /// Set when DisplayOff is seen and cleared by the next DisplayOn or DisplayDimmed, so each
        /// off period yields at most one wake.
        /// </summary>
        private bool _observedOff;

        public DisplayPowerState State { get; private set; } = DisplayPowerState.Unknown;

        public bool Update(DisplayPowerState state)
        {
            // Unknown and other values return early, leaving both State and the off flag
            // untouched.
            if (state != DisplayPowerState.DisplayOn &&
                state != DisplayPowerState.DisplayDimmed &&
                state != DisplayPowerState.DisplayOff)
                return false;

            State = state;
            // Repeated DisplayOff reports only keep the flag set and never count as a wake.
            if (state == DisplayPowerState.DisplayOff)
            {
                _observedOff = true;
                return false;
            }

            // For the sequence Off, Dimmed, On the calls return false, true, false; an On with no
            // earlier Off also returns false.
            bool wake = _observedOff;
            _observedOff = false;
            return wake;
        }

        /// <summary>
        /// After a reset, the display must be seen off again before any wake is reported.
        /// </summary>
        public void Reset()
        {
            State = DisplayPowerState.Unknown;
            _observedOff = false;
        }
    }

    internal static class DisplayPowerNotification
    {
        /// <summary>
        /// These are the WM_POWERBROADCAST message and PBT_POWERSETTINGCHANGE event values that the
        /// caller is expected to match before calling TryRead.
        /// </summary>
        public const int Message = 0x0218;
        public const int SettingChanged = 0x8013;

        public static readonly Guid SessionDisplayStatus =
            new("2B84C20E-AD23-4DDF-93DB-05FFBD7EFCA5");

        /// <summary>
        /// Reads the POWERBROADCAST_SETTING layout: a 16-byte Guid, an Int32 data length at offset
        /// 16 and the data at offset 20. It accepts only the display-status Guid with a 4-byte
        /// payload.
        /// </summary>
        public static bool TryRead(nint setting, out DisplayPowerState state)
        {
            // Every rejection path returns false with state left as Unknown.
            state = DisplayPowerState.Unknown;
            if (setting == IntPtr.Zero ||
                Marshal.PtrToStructure<Guid>(setting) != SessionDisplayStatus ||
                Marshal.ReadInt32(setting, 16) != sizeof(int))
            {
                return false;
            }

            int raw = Marshal.ReadInt32(setting, 20);
            // Only raw codes 0 to 2 are accepted, and they are cast directly to DisplayPowerState,
            // so the enum's numeric values must match these codes.
            if (raw is not (>= 0 and <= 2))
                return false;

            state = (DisplayPowerState)raw;
            return true;
        }
    }

    public class WatchdogConfig
    {
        public List<AppConfig> Apps { get; set; } = new();
        public bool AutoStartWithWindows { get; set; } = false;
        public bool DelayedStartAfterBoot { get; set; } = false;
        
        // SolbeZa/TVOS projector control settings
        public ProjectorConfig Projector { get; set; } = new();
    }

    public class AppConfig
    {
        public string AppId { get; set; }
        public string FriendlyName { get; set; }
        public string ExePath { get; set; }
        
        /// <summary>
        /// JsonIgnore keeps runtime tracking out of the saved config, so after a load these
        /// properties hold their initializer values or null.
        /// </summary>
        [JsonIgnore]
        public string CurrentStatus { get; set; }
        [JsonIgnore]
        public string CurrentMemory { get; set; }
        [JsonIgnore]
        public string LastHeartbeatTime { get; set; }
        [JsonIgnore]
        public long LastHeartbeatRaw { get; set; } = 0;
        [JsonIgnore]
        public bool ManuallyClosed { get; set; } = false;
        [JsonIgnore]
        public bool IndividuallyStarted { get; set; } = false;
        [JsonIgnore]
        public bool ClosingIndividually { get; set; } = false;
        [JsonIgnore]
        public System.Diagnostics.Process? ProcessRef { get; set; }
        /// <summary>
        /// A long counter rather than a flag, likely so that later work can be tied to a particular
        /// launch.
        /// </summary>
        [JsonIgnore]
        public long LaunchGeneration { get; set; } = 0;
        [JsonIgnore]
        public bool StopUnconfirmed { get; set; } = false;
        /// <summary>
        /// DateTime.MinValue means no recovery delay is pending.
        /// </summary>
        [JsonIgnore]
        public DateTime NextRecoveryAttemptUtc { get; set; } = DateTime.MinValue;
        [JsonIgnore]
        public double BaselineMemoryMb { get; set; } = 0;
        [JsonIgnore]
        public DateTime LaunchTime { get; set; } = DateTime.MinValue;
        [JsonIgnore]
        public bool BaselineSet { get; set; } = false;
        [JsonIgnore]
        public double LastMemorySampleMb { get; set; } = 0;
        [JsonIgnore]
        public DateTime LastMemorySampleTime { get; set; } = DateTime.MinValue;
        [JsonIgnore]
        public DateTime MemoryGrowthStartTime { get; set; } = DateTime.MinValue;
    }

    public class HeartbeatMessage
    {
        public string AppId { get; set; }
        public string Status { get; set; }
        public double MemoryUsageMb { get; set; } = 0;
        public bool ManualShutdown { get; set; } = false;
    }

    // ==========================================
    // SOLBEZA CONFIG FILES MODELS
    // ==========================================
    public class AppConfigFileSet
    {
        public int AppIndex { get; set; }
        public string AppName { get; set; }
        public List<(string Label, string FilePath)> ConfigFiles { get; set; } = new();
    }
}
