/*
 * Mirrors the transfer progress on the window's taskbar button through the shell's ITaskbarList3.
 * Where there is no Windows taskbar (not Windows, where Mono aborts on creating the COM class, or
 * the class can't be created), every call does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace LanTransfer
{
    public static class TaskbarProgress
    {
        enum State { None = 0, Indeterminate = 1, Normal = 2, Error = 4, Paused = 8 }

        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eee6f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3
        {
            // ITaskbarList
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            // ITaskbarList2
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            // ITaskbarList3 (only the progress calls are used)
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, State state);
        }

        static ITaskbarList3 list;
        static bool tried;

        static ITaskbarList3 List()
        {
            if (tried) return list;
            tried = true;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            try
            {
                Type t = Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090"));
                list = t == null ? null : (ITaskbarList3)Activator.CreateInstance(t);
                if (list != null) list.HrInit();
            }
            catch { list = null; }
            return list;
        }

        static void Show(IntPtr hwnd, State state, int percent)
        {
            try
            {
                ITaskbarList3 l = List();
                if (l == null) return;
                l.SetProgressState(hwnd, state);
                if (state == State.Normal || state == State.Paused || state == State.Error)
                    l.SetProgressValue(hwnd, (ulong)Math.Max(0, Math.Min(100, percent)), 100);
            }
            catch { }
        }

        public static void Set(IntPtr hwnd, int percent) { Show(hwnd, State.Normal, percent); }
        public static void Paused(IntPtr hwnd, int percent) { Show(hwnd, State.Paused, percent); }
        public static void Error(IntPtr hwnd) { Show(hwnd, State.Error, 100); }
        public static void Clear(IntPtr hwnd) { Show(hwnd, State.None, 0); }
    }
}
