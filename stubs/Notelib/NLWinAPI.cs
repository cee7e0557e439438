// Replacement for the maker's library Brimeto.Notelib: the Windows calls it wraps, done through WinForms,
// since these machines have no Windows. A handle names the WinForms control that holds it; as a Windows
// window keeps its handle when it is set into another window, the handles a window had before SetParent
// keep naming it (Mono creates new ones when a form is moved).
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Brimeto.Notelib
{
    public static class NLWinAPI
    {
        private static readonly Dictionary<IntPtr, Control> s_MovedWindows = new Dictionary<IntPtr, Control>();

        public enum SystemMetricFlags
        {
            SM_DIGITIZER = 94
        }

        public struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>The control a handle names, or null when there is none.</summary>
        internal static Control FromHandle(IntPtr hWnd)
        {
            Control control;
            if (s_MovedWindows.TryGetValue(hWnd, out control) && !control.IsDisposed)
                return control;
            return Control.FromHandle(hWnd);
        }

        public static IntPtr GetParent(IntPtr hWnd)
        {
            Control control = FromHandle(hWnd);
            return control != null && control.Parent != null ? control.Parent.Handle : IntPtr.Zero;
        }

        /// <summary>Sets the window (a form too) into the new parent control; returns the former parent.</summary>
        public static IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent)
        {
            Control child = FromHandle(hWndChild);
            Control parent = FromHandle(hWndNewParent);
            if (child == null || parent == null)
                return IntPtr.Zero;
            IntPtr previous = GetParent(hWndChild);
            RememberHandles(child);
            var form = child as Form;
            if (form != null)
                form.TopLevel = false;
            child.Parent = parent;
            return previous;
        }

        private static void RememberHandles(Control control)
        {
            if (control.IsHandleCreated)
                s_MovedWindows[control.Handle] = control;
            foreach (Control child in control.Controls)
                RememberHandles(child);
        }

        public static bool ScreenToClient(IntPtr hWnd, ref POINT lpPoint)
        {
            Control control = FromHandle(hWnd);
            if (control == null)
                return false;
            System.Drawing.Point client = control.PointToClient(new System.Drawing.Point(lpPoint.X, lpPoint.Y));
            lpPoint = new POINT(client.X, client.Y);
            return true;
        }

        public static bool BringWindowToTop(IntPtr hWnd)
        {
            Control control = FromHandle(hWnd);
            if (control == null)
                return false;
            control.BringToFront();
            return true;
        }

        public static IntPtr SetFocus(IntPtr hWnd)
        {
            Control control = FromHandle(hWnd);
            if (control != null)
                control.Focus();
            return IntPtr.Zero;
        }

        public static bool DestroyWindow(IntPtr hWnd)
        {
            Control control = FromHandle(hWnd);
            if (control == null)
                return false;
            control.Dispose();
            return true;
        }

        /// <summary>SM_DIGITIZER answers the stand-in touch screen (see NLTouchScreen): integrated and ready.</summary>
        public static int GetSystemMetrics(SystemMetricFlags nIndex)
        {
            return nIndex == SystemMetricFlags.SM_DIGITIZER ? NLTouchScreen.DigitizerStatus : 0;
        }
    }

    /// <summary>
    /// Calls the callbacks hooked on a window for each message number that the window gets; a message no
    /// callback handles goes to DefWindowProc. The messages come from the stand-in touch screen.
    /// </summary>
    public static class NLWndProcHooker
    {
        private static readonly Dictionary<Control, Dictionary<uint, List<WndProcCallback>>> s_Hooks = new Dictionary<Control, Dictionary<uint, List<WndProcCallback>>>();

        public delegate int WndProcCallback(IntPtr hwnd, uint msg, uint wParam, int lParam, ref bool handled);

        public static void HookWndProc(IntPtr hwnd, WndProcCallback callback, uint msg)
        {
            Control window = NLWinAPI.FromHandle(hwnd);
            Dictionary<uint, List<WndProcCallback>> hooks;
            if (!s_Hooks.TryGetValue(window, out hooks))
            {
                hooks = new Dictionary<uint, List<WndProcCallback>>();
                s_Hooks[window] = hooks;
                NLTouchScreen.Attach(window);
            }
            if (!hooks.ContainsKey(msg))
                hooks[msg] = new List<WndProcCallback>();
            hooks[msg].Add(callback);
        }

        public static void UnhookWndProc(IntPtr hwnd, bool restoreOriginal)
        {
            Control window = NLWinAPI.FromHandle(hwnd);
            if (window != null && s_Hooks.Remove(window))
                NLTouchScreen.Detach(window);
        }

        internal static void Send(Control window, uint msg, uint wParam, int lParam)
        {
            bool handled = false;
            Dictionary<uint, List<WndProcCallback>> hooks;
            List<WndProcCallback> callbacks;
            if (s_Hooks.TryGetValue(window, out hooks) && hooks.TryGetValue(msg, out callbacks))
            {
                foreach (WndProcCallback callback in callbacks.ToArray())
                {
                    callback(window.Handle, msg, wParam, lParam, ref handled);
                    if (handled)
                        break;
                }
            }
            if (!handled)
                NLGestures.DefWindowProc(window.Handle, msg, wParam, lParam);
        }
    }
}
