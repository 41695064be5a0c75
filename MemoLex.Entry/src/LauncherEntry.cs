/*
 * Two alternative process entry points pass their command-line arguments to Bootstrapper.Run and
 * differ only in the boolean flag they pass.
 */
using System;
using System.Windows;
using MemoLex.Packaging;

namespace MemoLex.Entry
{
    internal static class LauncherEntry
    {
        /// <summary>
        /// STAThread is needed because WPF UI objects must be created on a single-threaded
        /// apartment thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            return Bootstrapper.Run(args, false);
        }
    }

    internal static class UninstallEntry
    {
        [STAThread]
        private static int Main(string[] args)
        {
            return Bootstrapper.Run(args, true);
        }
    }
}
