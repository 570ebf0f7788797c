using System;
using System.Runtime.InteropServices;
using Dranetia.Phoenix.Common.Logging;

namespace Dranetia.Phoenix.UI.Tucson.Core.EvoHacks
{
    /// <summary>
    /// Snowbird pipelines render through OpenGL: the OpenGL driver is loaded into this process
    /// once, before the first such video, and stays loaded.
    /// </summary>
    public static class EvoHackDriverLoader
    {
        private const string OPEN_GL_DRIVER = "opengl32.dll";
        private static readonly Lazy<bool> Loaded = new Lazy<bool>(LoadDriver);

        public static void Load()
        {
            _ = Loaded.Value;
        }

        /// <summary>
        /// Tried once; a failure is only logged, as the video can still play without it.
        /// </summary>
        private static bool LoadDriver()
        {
            try
            {
                if (LoadLibrary(OPEN_GL_DRIVER) != IntPtr.Zero)
                {
                    Log.Info($"Loaded {OPEN_GL_DRIVER}.");
                    return true;
                }

                Log.Warn($"Could not load {OPEN_GL_DRIVER}, error {Marshal.GetLastWin32Error()}.");
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                Log.Warn($"Could not load {OPEN_GL_DRIVER} on this system: {e.Message}");
            }

            return false;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);
    }
}
