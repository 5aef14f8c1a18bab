/*
 * Before WPF startup continues, puts the exe folder, and its Inpos subfolder when that exists, at
 * the front of this process's PATH. It then preloads inposext.dll from the exe folder if the file
 * is present, so later native loads can resolve their dependencies from those folders.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ObroBex.PosBridge
{
    public partial class App
    {
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // Runs before base.OnStartup, so the PATH change and preload are in place before any
            // Startup handlers run.
            InposRuntimeBootstrap.Apply();
            base.OnStartup(e);
        }
    }

    internal static class InposRuntimeBootstrap
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string lpFileName);

        public static void Apply()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrEmpty(baseDir)) return;
            // Trimming turns a base directory such as "C:\app\" into "C:\app" before it becomes a
            // PATH entry.
            baseDir = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var inposDir = Path.Combine(baseDir, "Inpos");
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            var prepend = Directory.Exists(inposDir) ? inposDir + Path.PathSeparator + baseDir : baseDir;
            Environment.SetEnvironmentVariable("PATH", prepend + Path.PathSeparator + path, EnvironmentVariableTarget.Process);
            var dll = Path.Combine(baseDir, "inposext.dll");
            if (File.Exists(dll))
                LoadLibrary(dll);
        }
    }
}
