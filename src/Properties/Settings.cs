using System;
using System.Configuration;
using System.Diagnostics;

namespace Dranetia.Phoenix.UI.Tucson.Properties
{
    /// <summary>
    /// The module's settings, in the settings designer's form; the host's .config overrides the
    /// defaults (applicationSettings section), and the indexer changes them for this run.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>Log an error when a local video is added to a layer that already shows one.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool CheckForDuplicateVideo
        {
            get { return (bool)this["CheckForDuplicateVideo"]; }
        }

        /// <summary>Treat every file in the TombstoneFirmware folder as an update.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool ForceUpdate
        {
            get { return (bool)this["ForceUpdate"]; }
        }

        /// <summary>Log graphic clear-set decoder calls even when they are quick and succeed.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool LogGraphicClearSetCalls
        {
            get { return (bool)this["LogGraphicClearSetCalls"]; }
        }

        /// <summary>Log the regions of each video modify.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool LogVideoModifyDebug
        {
            get { return (bool)this["LogVideoModifyDebug"]; }
        }

        /// <summary>Log the local decoder's helper processes on each reconnect.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool LogVxdProcessesOnConnected
        {
            get { return (bool)this["LogVxdProcessesOnConnected"]; }
        }

        /// <summary>The local decoder's configuration manager is shared with other clients: start no helper processes and leave others' videos and layers alone.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool ShareCfgMgr
        {
            get { return (bool)this["ShareCfgMgr"]; }
        }

        /// <summary>Give the local decoder a FakeTombstoneInterface instead of a connection to its service.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool UseFakeTombstoneInterface
        {
            get { return (bool)this["UseFakeTombstoneInterface"]; }
        }

        /// <summary>How long the fake interface waits before reporting a video out.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("1000")]
        public int FakeTombstoneVideoOutDelayMillis
        {
            get { return (int)this["FakeTombstoneVideoOutDelayMillis"]; }
        }

        /// <summary>The control port of the local decoder's service.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("5000")]
        public int SysPort
        {
            get { return (int)this["SysPort"]; }
        }

        /// <summary>When set, replaces every stream URI (for diagnosis).</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string ForceURI
        {
            get { return (string)this["ForceURI"]; }
        }

        /// <summary>The folder holding the local decoder's helper programs.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("LocalDecoding")]
        public string LocalDecodingSubDirectory
        {
            get { return (string)this["LocalDecodingSubDirectory"]; }
        }

        /// <summary>Seconds an immersive PTZ view at full velocity takes to cross the screen.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("4")]
        public double IPTZScreenCrossInSeconds
        {
            get { return (double)this["IPTZScreenCrossInSeconds"]; }
        }

        /// <summary>How far behind now live playback runs.</summary>
        [ApplicationScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("00:00:00.500")]
        public TimeSpan LiveBuffer
        {
            get { return (TimeSpan)this["LiveBuffer"]; }
        }
    }
}
