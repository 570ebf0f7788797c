/*
 * Runs video decoding on the local machine as a DecoderBase variant. Unless settings say the
 * configuration manager is shared, StartUp launches the Dbg executable and the StartSys batch file
 * from the local decoding folder, and only when both exist. Before a video is added it may load an
 * OpenGL driver hack and log any other video on the same layer id. Layer ids are used directly as
 * layer handles and the time offset is zero. Dispose hands off to a background task that waits,
 * asks for status, clears leftover players and then disposes the base.
 */
using Google.ProtocolBuffers;
using libTucson;
using libTucson.Iptz;
using NodaTime;
using Dranetia.Phoenix.Common;
using Dranetia.Phoenix.DataTypes.Video;
using Dranetia.Phoenix.Interfaces.Devices;
using Dranetia.Phoenix.Interfaces.Physical;
using Dranetia.Phoenix.UI.Tucson.Core.Configuration;
using Dranetia.Phoenix.UI.Tucson.Core.EvoHacks;
using Dranetia.Phoenix.UI.Tucson.Core.Messages;
using Dranetia.Phoenix.UI.Tucson.Core.Messages.VxDMessages;
using Dranetia.Phoenix.UI.Tucson.Core.Processes;
using Dranetia.Phoenix.UI.Tucson.Properties;
using Dranetia.Phoenix.UI.Tucson.Transport.Messages;
using Unity;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using cProc = Dranetia.Phoenix.UI.Tucson.Core.Constants.Processes;
using GuiLog = Dranetia.Phoenix.Common.Logging;
using Log = Dranetia.Phoenix.Common.Logging.Log;

namespace Dranetia.Phoenix.UI.Tucson.Core
{
   public class LocalDecoder : DecoderBase
   {
      #region Fields
      /// <summary>
      /// Process names checked by LogLocalDecoderProcessesState; each counts as running only when
      /// exactly one process of that name exists.
      /// </summary>
      private const string CFG_MGR_PROC_NAME = "CfgMgr";
      private const string DBG_PROC_NAME = "Dbg";
      private const string SYS_PROC_NAME = "Sys";

      /// <summary>
      /// Wait in milliseconds used twice by AttemptGracefulStop: before the first status query and
      /// after removing players that did not exit.
      /// </summary>
      private const int DELAY_FOR_PLAYER_EXIT = 150; //ms

      /// <summary>
      /// Folder holding the local decoder executables; it is also the working directory for every
      /// process StartLocalDecoderProcess starts.
      /// </summary>
      public static readonly string LocalDecoderPath = Settings.Default.LocalDecodingSubDirectory;
      private static readonly string DbgPath = System.IO.Path.Combine(LocalDecoderPath, "Dbg.exe");
      private static readonly string SysPath = System.IO.Path.Combine(LocalDecoderPath, "StartSys.bat");


      #endregion // Fields

      #region Constructors

      public LocalDecoder(Monitor monitor, TombstoneInterface tombstoneInterface, IClock clock, string ip, Phoenix.Interfaces.Log.ILogger decoderLogger) :
         base(monitor, tombstoneInterface, clock, ip, decoderLogger)
      {
      }

      /// <summary>
      /// Both Dbg.exe and StartSys.bat must exist; if either is missing, neither is started, and
      /// the result of each check is logged either way.
      /// </summary>
      public void StartUp()
      {
         if (!Settings.Default.ShareCfgMgr)
         {
            var dbgFound = File.Exists(DbgPath);
            var sysFound = File.Exists(SysPath);

            Log.Info($"Was Dbg found at '{DbgPath}'? {dbgFound}.");
            Log.Info($"Was StartSys found at '{SysPath}'? {sysFound}.");
            if(dbgFound&&sysFound)
            {
               var sysPort = Settings.Default.SysPort;
               // The batch file runs through cmd with /c and takes the Sys port as its one
               // argument; only its file name is needed because the working directory is the
               // decoder folder, e.g. port 5000 gives "/c StartSys.bat 5000".
               var sysArgs = $"/c {Path.GetFileName(SysPath)} {sysPort}"; 

               var logsPath = Path.Combine(Common.Constants.CommonDirectories.CommonAppDataFolder, "Logs");
               var dbgArgs = "-g -l " + logsPath;
               StartLocalDecoderProcess(DbgPath, dbgArgs);
               StartLocalDecoderProcess(GetCmdPath(), sysArgs);
            }
         }
      }

      /// <summary>
      /// Starts the process without a window and without the shell, in the decoder folder; the
      /// Process object is not kept afterwards, and a false return from Start is only logged.
      /// </summary>
      private void StartLocalDecoderProcess(string processPath, string args = "")
      {
         var startInfo = new ProcessStartInfo(processPath, args);
         startInfo.WorkingDirectory = LocalDecoderPath;
         startInfo.UseShellExecute = false;
         startInfo.CreateNoWindow = true;

         var process = new Process();
         process.StartInfo = startInfo;
         Logger.Debug("Starting " + processPath + ", with args=" + args);

         if (!process.Start())
         {
            Logger.Debug("Could not start process " + processPath);
         }
      }
      #endregion // Constructors

      #region IDecoder

      public override DecoderKind DecoderKind => DecoderKind.Local;
      protected override bool IsLocked { get => true; }

      /// <summary>
      /// The local decoder subscribes to no messages.
      /// </summary>
      protected override void RegisterForMessages()
      {}

      /// <summary>
      /// Only the Snowbird pipeline needs the OpenGL driver loaded.
      /// </summary>
      private bool ShouldLoadOpenGlDriver(VideoConfiguration configuration)
      {
         return configuration.PipelineType == PipelineType.Snowbird;
      }

      /// <summary>
      /// Loads the OpenGL driver for Snowbird pipelines first, then, if settings enable it, runs
      /// the duplicate layer check, which only logs.
      /// </summary>
      protected override void OnBeforeVideoAdd(VideoInfo video)
      {
         if (ShouldLoadOpenGlDriver(video.Configuration))
         {
             EvoHackDriverLoader.Load();
         }

         if (Settings.Default.CheckForDuplicateVideo)
         {
            CheckForDuplicateVideo(video);
         }
      }
      #endregion 

      #region Private Methods

      /// <summary>
      /// Returns the interpreter named by COMSPEC, or CMD.EXE when that variable is null or empty.
      /// </summary>
      private string GetCmdPath()
      {

         string cmdPath = Environment.GetEnvironmentVariable("COMSPEC");
         if (!String.IsNullOrEmpty(cmdPath))
         {
            return cmdPath;
         }

         // As a backup, we'll assume the windows executable is in the system path environment.
         return "CMD.EXE";
      }

      /// <summary>
      /// Null videos and layer id 0 are skipped. Every other entry in the video map is compared by
      /// reference, and only the first one sharing the layer id is logged; nothing is removed or
      /// refused.
      /// </summary>
      private void CheckForDuplicateVideo(VideoInfo videoToCompare)
      {
         if (videoToCompare == null || videoToCompare.LayerId == 0) return;

         VideoInfo existingVideo = _videoMap.Values.FirstOrDefault(
                                                      video => video != videoToCompare && video.LayerId == videoToCompare.LayerId);
         if (existingVideo != null)
         {
            Log.Error($"DISCO VIDEO - NewVideo={videoToCompare.VideoId}, " +
                      $"ExistingVideo={existingVideo.VideoId}, " +
                      $"WindowHandle={videoToCompare.LayerId}");
         }
      }
      #endregion

      /// <summary>
      /// The layer id is the handle itself, cast to uint, and the remove flag is ignored, e.g.
      /// layer 42 gives handle 42.
      /// </summary>
      protected override uint GetLayerHandle(int layerId, bool remove = false)
      {
         return (uint)layerId;
      }

      #region Implements IDisposable
      public override void Dispose()
      {
         // Shutting down the local decoders is tricky. If we do not wait until playback has stopped, the
         // local player may hang upon exiting. If we ask and wait before it happens, it may just play
         // forever. It seems obvious that we wait for playback to stop first, but we can't actually wait
         // for that to happen.
         AttemptGracefulStop();
      }
      #endregion // Implements IDisposable
      /// <summary>
      /// Overlays are not handled locally; the call completes at once without doing anything.
      /// </summary>
      public override Task VideoOverlay(int videoId, bool isOverlayVisible, bool useFilledOverlayBar)
      {
         return Task.CompletedTask;
      }
      #region Private Methods

      /// <summary>
      /// Dispose returns before this task runs. After 150 ms it asks for status; if players remain,
      /// it removes all video and graphics and waits another 150 ms. Base disposal follows, also
      /// when the status is null, as long as no exception escapes.
      /// </summary>
      private void AttemptGracefulStop()
      {
         Task.Run(async () =>
         {
            await Task.Delay(DELAY_FOR_PLAYER_EXIT);
            TombstoneStatus status = await GetStatus();
            if (status != null)
            {
               if (status.VideoStreamCount > 0)
               {
                  Logger.Warn($"{ status.VideoStreamCount} local players did not exit. Trying again.");
                  await RemoveAllVideoAndGraphics(status);
                  await Task.Delay(DELAY_FOR_PLAYER_EXIT);
               }
               else
               {
                  Logger.Debug("All local players stopped on their own.");
               }
            }
            base.Dispose();
         });
      }

      /// <summary>
      /// Logs whether each local decoder process is running in place of a VxD process count.
      /// </summary>
      protected override void LogNumberOfVxdProcesses() => LogLocalDecoderProcessesState();

      private void LogLocalDecoderProcessesState()
      {
         bool isCfgMgrRunning = Process.GetProcessesByName(CFG_MGR_PROC_NAME).Length == 1;
         bool isDbgRunning = Process.GetProcessesByName(DBG_PROC_NAME).Length == 1;
         bool isSysRunning = Process.GetProcessesByName(SYS_PROC_NAME).Length == 1;
         Log.Info($"LocalDecoder processes running - Sys.exe: {isSysRunning}, " +
                  $"CfgMgr.exe: {isCfgMgrRunning}, Dbg.exe: {isDbgRunning}");
      }

      #endregion

      private static readonly TimeSpan DELAY_AFTER_UNLOCK_BEFORE_RESTORE = TimeSpan.FromSeconds(2);

      /// <summary>
      /// The offset is always zero for the local decoder.
      /// </summary>
      protected override Duration GetSystemTimeOffset()
      {
         return Duration.Zero;
      }
   }
}
