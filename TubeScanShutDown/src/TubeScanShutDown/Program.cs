/*
 * Either shuts the machine down or asks a running TubeScan to close. It looks for a TubeScan
 * process and, if none is found, starts a forced, immediate Windows shutdown; otherwise it
 * broadcasts a registered window message and exits without waiting for a reply.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TubeScanShutDown
{
    internal class Program
    {
        private const int HWND_BROADCAST = 65535;

        /// <summary>
        /// Registered by name, so any process registering the same string receives the same message
        /// id and can recognise this broadcast.
        /// </summary>
        private static readonly int WM_MY_TUBESCANCLOSE = RegisterWindowMessage("WM_MY_TUBESCANCLOSE");

        [DllImport("user32", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32", EntryPoint = "RegisterWindowMessage")]
        private static extern int RegisterWindowMessage(string message);

        private static void Main(string[] args)
        {
            var tubeScan = Process.GetProcessesByName("TubeScan");

            if (tubeScan.Length == 0) // handle temporary name for debugging
            {
                tubeScan = Process.GetProcessesByName("TubeScan.vshost");
            }

            if (tubeScan.Length == 0) // not running
            {
                Process.Start("shutdown", "-s -f -t 00");
            }
            else
            {
                PostMessage(new IntPtr(HWND_BROADCAST), WM_MY_TUBESCANCLOSE, new IntPtr(43520), new IntPtr(52462));
            }
        }
    }
}
