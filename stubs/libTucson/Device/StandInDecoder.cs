// Stand-in for a decoder device (reached through the libTucson stand-in): the state one decoder keeps, in memory, one
// per address. Its files (FTP folder, firmware version, FTP password, syslog archives, snapshots) live in
// $TUCSON_STANDIN_DIR/<address> (default <temp folder>/tucson-standin/<address>), which stubs/decoder_ftp.py serves.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace libTucson.Device
{
    /// <summary>
    /// One stand-in decoder. <see cref="At"/> gives the decoder of an address (created on first use), so all connections
    /// to one address, and tests, see the same state. Lock the instance while reading its collections.
    /// </summary>
    public sealed class StandInDecoder
    {
        /// <summary>Firmware version of a decoder that has no version file.</summary>
        public const string DefaultVersion = "4.2.1.100";
        /// <summary>How long a reboot keeps the decoder down.</summary>
        public const int BootMillis = 1000;
        /// <summary>How long a video, audio or export takes to start (until its first frame / start event).</summary>
        public const int StartupMillis = 100;
        /// <summary>How often a playing video tells the stream time it shows.</summary>
        public const int TimestampMillis = 250;
        /// <summary>Size of the decoder's display output.</summary>
        public const int DisplayWidth = 1920, DisplayHeight = 1080;

        private static readonly ConcurrentDictionary<IPAddress, StandInDecoder> Decoders = new ConcurrentDictionary<IPAddress, StandInDecoder>();
        private static readonly Regex VersionPattern = new Regex(@"^\d+(\.\d+){2,3}(-[0-9A-Za-z.-]+)?$");
        private uint _lastHandle;

        private StandInDecoder(IPAddress address)
        {
            Address = address;
            var root = Environment.GetEnvironmentVariable("TUCSON_STANDIN_DIR");
            Folder = Path.Combine(string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "tucson-standin") : root, address.ToString());
            Directory.CreateDirectory(Folder);
            Version = File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : DefaultVersion;
            Log($"Booted firmware {Version}");
        }

        /// <summary>The decoder at <paramref name="address"/>.</summary>
        public static StandInDecoder At(IPAddress address) => Decoders.GetOrAdd(address, a => new StandInDecoder(a));

        /// <summary>Milliseconds since the epoch: the decoder's clock.</summary>
        public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        public IPAddress Address { get; }
        /// <summary>The decoder's storage, the root of its FTP service.</summary>
        public string Folder { get; }
        /// <summary>False while rebooting.</summary>
        public bool IsUp { get; private set; } = true;
        /// <summary>Running firmware version (kept in the file "version" of <see cref="Folder"/>).</summary>
        public string Version { get; private set; }
        /// <summary>Version installed by FileInstall, which the next reboot starts.</summary>
        public string PendingVersion { get; internal set; }
        /// <summary>Version started by a reboot after an install and not yet confirmed by InstallValidate.</summary>
        public string InstalledVersion { get; internal set; }
        /// <summary>FTP password last set by FtpSetPassword (file "ftp_password"); null when none is set.</summary>
        public string FtpPassword => File.Exists(PasswordFile) ? File.ReadAllText(PasswordFile) : null;
        /// <summary>Connection that holds the lock, or null.</summary>
        public StandInConnection LockHolder { get; internal set; }
        public Dictionary<uint, StandInVideo> Videos { get; } = new Dictionary<uint, StandInVideo>();
        /// <summary>Graphic layers, bottom first.</summary>
        public List<StandInLayer> Layers { get; } = new List<StandInLayer>();
        public Dictionary<uint, StandInProcess> Audios { get; } = new Dictionary<uint, StandInProcess>();
        public Dictionary<uint, StandInProcess> Exports { get; } = new Dictionary<uint, StandInProcess>();
        /// <summary>Videos played together by the groupVideo* commands.</summary>
        public List<uint> Group { get; } = new List<uint>();
        public string[] NtpServers { get; internal set; } = new string[3];
        public string TimeZone { get; internal set; } = "UTC";
        /// <summary>Desktop (VNC) viewer connection and its password.</summary>
        public bool DesktopConnected { get; internal set; }
        public string DesktopPassword { get; internal set; }
        public byte[][] SpinnerFrames { get; internal set; }
        /// <summary>System log lines, oldest first.</summary>
        public List<string> Syslog { get; } = new List<string>();

        internal List<StandInConnection> Connections { get; } = new List<StandInConnection>();
        /// <summary>Connections whose session is open (connected and not ended).</summary>
        internal IEnumerable<StandInConnection> OpenConnections => Connections.Where(c => c.IsSessionOpen);
        private string VersionFile => Path.Combine(Folder, "version");
        private string PasswordFile => Path.Combine(Folder, "ftp_password");

        /// <summary>A handle never used before by this decoder (videos, audios, exports, layers and installs share them).</summary>
        internal uint NewHandle() => ++_lastHandle;

        internal void Log(string line) => Syslog.Add($"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} tombstone: {line}");

        internal void SetFtpPassword(string password)
        {
            File.WriteAllText(PasswordFile, password);
            Log("FTP password changed");
        }

        /// <summary>Ends every video, audio, export and layer (what the decoder's configuration holds).</summary>
        internal void ClearProcesses()
        {
            Videos.Clear();
            Layers.Clear();
            Audios.Clear();
            Exports.Clear();
            Group.Clear();
        }

        internal void RestoreDefaults()
        {
            ClearProcesses();
            NtpServers = new string[3];
            TimeZone = "UTC";
            DesktopConnected = false;
            SpinnerFrames = null;
            File.Delete(PasswordFile);
            Log("Restored factory defaults");
        }

        /// <summary>
        /// Goes down at once (connections get OnDisconnected), loses what runs (videos, audios, exports, layers, spinner
        /// frames; settings and the lock stay), and comes up after <see cref="BootMillis"/>
        /// with the pending firmware, if any (which resets the FTP password); open connections then get OnConnected.
        /// </summary>
        internal void Reboot()
        {
            Log("Rebooting");
            IsUp = false;
            ClearProcesses();
            SpinnerFrames = null;
            foreach (var connection in OpenConnections)
            {
                connection.RaiseConnectionLost();
                connection.Raise(l => l.OnDisconnected());
            }

            Task.Delay(BootMillis).ContinueWith(_ =>
            {
                lock (this)
                {
                    if (PendingVersion != null)
                    {
                        Version = InstalledVersion = PendingVersion;
                        PendingVersion = null;
                        File.WriteAllText(VersionFile, Version);
                        File.Delete(PasswordFile);
                    }

                    IsUp = true;
                    Log($"Booted firmware {Version}");
                    foreach (var connection in OpenConnections)
                    {
                        connection.RaiseConnected();
                    }
                }
            });
        }

        /// <summary>Full path of a decoder path ("/a/b" and "a/b" are both in <see cref="Folder"/>).</summary>
        internal string PathOf(string file) => Path.Combine(Folder, file.Replace('\\', '/').TrimStart('/'));

        /// <summary>
        /// The version in a firmware file's name: the part after the first '_' (e.g. fw_4.3.0.1.tgz); null when that is no version.
        /// </summary>
        internal static string FirmwareVersionOf(string file)
        {
            var parts = Path.GetFileNameWithoutExtension(file).Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 1 && VersionPattern.IsMatch(parts[1]) ? parts[1] : null;
        }

        /// <summary>Writes the system log, gzip-compressed, into <see cref="Folder"/>; returns the file name.</summary>
        internal string WriteSyslogArchive()
        {
            var name = $"syslog-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.log.gz";
            using (var gzip = new GZipStream(File.Create(Path.Combine(Folder, name)), CompressionLevel.Optimal))
            {
                var bytes = Encoding.UTF8.GetBytes(string.Join("\n", Syslog) + "\n");
                gzip.Write(bytes, 0, bytes.Length);
            }
            return name;
        }

        /// <summary>Writes a grey 24-bit BMP image of the given size into <see cref="Folder"/>; returns the file name.</summary>
        internal string WriteImage(string prefix, int width, int height)
        {
            var name = $"{prefix}-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.bmp";
            int stride = (width * 3 + 3) & ~3, size = 54 + stride * height;
            var bmp = new byte[size];
            void Put(int offset, int value) => BitConverter.GetBytes(value).CopyTo(bmp, offset);
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            Put(2, size);
            Put(10, 54);
            Put(14, 40);
            Put(18, width);
            Put(22, height);
            Put(26, 1 | (24 << 16));
            Put(34, stride * height);
            for (var i = 54; i < size; i++)
            {
                bmp[i] = 0x80;
            }
            File.WriteAllBytes(Path.Combine(Folder, name), bmp);
            return name;
        }
    }
}
