// Replacement for the maker's library Brimeto.Notelib: the Windows gesture calls, and a stand-in touch
// screen (a device these machines lack). The mouse wheel over a hooked window plays a two-finger zoom
// there, sent as Windows sends it: WM_GESTURENOTIFY, then WM_GESTURE with GID_ZOOM and GF_BEGIN, a move
// for each wheel notch (the fingers' distance grows for a turn away from the user and shrinks for a turn
// toward), and GF_END once the wheel has rested.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Brimeto.Notelib
{
    public static class NLGestures
    {
        private static readonly Dictionary<IntPtr, GESTURE_INFO> s_Gestures = new Dictionary<IntPtr, GESTURE_INFO>();
        private static int s_LastHandle;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINTS
        {
            public short x;
            public short y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct GESTURE_INFO
        {
            public int size;
            public int flags;
            public int ID;
            public IntPtr hwndTarget;
            public POINTS location;
            public int instanceID;
            public int sequenceID;
            public ulong allArgs;
            public int extraArgs;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct GESTURE_NOTIFY
        {
            public int size;
            public int flags;
            public IntPtr hwndTarget;
            public POINTS location;
            public int instanceID;
        }

        /// <summary>Reads the gesture that a WM_GESTURE's handle names; false for a handle that names none.</summary>
        public static bool GetGestureInfo(IntPtr hGestureInfo, ref GESTURE_INFO pGestureInfo)
        {
            GESTURE_INFO info;
            if (!s_Gestures.TryGetValue(hGestureInfo, out info))
                return false;
            info.size = pGestureInfo.size;
            pGestureInfo = info;
            return true;
        }

        /// <summary>Frees a WM_GESTURE's handle; nothing else is left to do for a message that reaches it.</summary>
        public static int DefWindowProc(IntPtr hWnd, uint msg, uint wParam, int lParam)
        {
            if (msg == NLTouchScreen.WM_GESTURE)
                CloseGestureInfoHandle((IntPtr)lParam);
            return 0;
        }

        /// <summary>A handle for the gesture, valid until its listener or DefWindowProc closes it.</summary>
        internal static IntPtr Open(GESTURE_INFO info)
        {
            var handle = new IntPtr(++s_LastHandle);
            s_Gestures[handle] = info;
            return handle;
        }

        /// <summary>Frees the handle of a WM_GESTURE that its listener handled.</summary>
        public static bool CloseGestureInfoHandle(IntPtr hGestureInfo)
        {
            return s_Gestures.Remove(hGestureInfo);
        }
    }

    internal class NLTouchScreen
    {
        /// <summary>NID_INTEGRATED_TOUCH | NID_READY.</summary>
        internal const int DigitizerStatus = 0x81;

        internal const uint WM_GESTURE = 0x119;
        private const uint WM_GESTURENOTIFY = 0x11A;
        private const int GID_ZOOM = 3;
        private const int GF_BEGIN = 1;
        private const int GF_END = 4;
        private const int StartDistance = 200;
        private const int DistancePerNotch = 40;
        private const int RestMilliseconds = 250;

        private static readonly Dictionary<Control, NLTouchScreen> s_Screens = new Dictionary<Control, NLTouchScreen>();
        private static IntPtr s_NotifyMemory;

        private readonly Control m_Window;
        private readonly Timer m_RestTimer = new Timer { Interval = RestMilliseconds };
        private System.Drawing.Point m_Location;
        private int m_Distance;
        private bool m_Touching;
        private int m_Sequence;

        private NLTouchScreen(Control window)
        {
            m_Window = window;
            m_RestTimer.Tick += (sender, e) => Lift();
            window.MouseWheel += OnMouseWheel;
        }

        internal static void Attach(Control window)
        {
            s_Screens[window] = new NLTouchScreen(window);
        }

        internal static void Detach(Control window)
        {
            NLTouchScreen screen;
            if (!s_Screens.TryGetValue(window, out screen))
                return;
            window.MouseWheel -= screen.OnMouseWheel;
            screen.m_RestTimer.Dispose();
            s_Screens.Remove(window);
        }

        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            if (!m_Touching)
            {
                m_Touching = true;
                m_Location = m_Window.PointToScreen(e.Location);
                m_Distance = StartDistance;
                Notify();
                SendZoom(GF_BEGIN);
            }
            m_Distance = Math.Max(1, m_Distance + DistancePerNotch * e.Delta / 120);
            SendZoom(0);
            m_RestTimer.Stop();
            m_RestTimer.Start();
        }

        private void Lift()
        {
            m_RestTimer.Stop();
            if (!m_Touching)
                return;
            SendZoom(GF_END);
            m_Touching = false;
        }

        private void Notify()
        {
            var notify = new NLGestures.GESTURE_NOTIFY
            {
                size = Marshal.SizeOf(typeof(NLGestures.GESTURE_NOTIFY)),
                hwndTarget = m_Window.Handle,
                location = new NLGestures.POINTS { x = (short)m_Location.X, y = (short)m_Location.Y }
            };
            IntPtr memory = NotifyMemory();
            Marshal.StructureToPtr(notify, memory, false);
            NLWndProcHooker.Send(m_Window, WM_GESTURENOTIFY, 0, memory.ToInt32());
        }

        private void SendZoom(int flags)
        {
            IntPtr handle = NLGestures.Open(new NLGestures.GESTURE_INFO
            {
                flags = flags,
                ID = GID_ZOOM,
                hwndTarget = m_Window.Handle,
                location = new NLGestures.POINTS { x = (short)m_Location.X, y = (short)m_Location.Y },
                sequenceID = ++m_Sequence,
                allArgs = (ulong)m_Distance
            });
            NLWndProcHooker.Send(m_Window, WM_GESTURE, 0, handle.ToInt32());
        }

        /// <summary>
        /// Memory for the GESTURE_NOTIFY below 2^31, since a listener reads its address through an int:
        /// mapped at a low address hint.
        /// </summary>
        private static IntPtr NotifyMemory()
        {
            if (s_NotifyMemory != IntPtr.Zero)
                return s_NotifyMemory;
            const int ProtReadWrite = 3, MapPrivateAnonymous = 0x22;
            IntPtr memory = mmap(new IntPtr(0x10000000), new UIntPtr(4096), ProtReadWrite, MapPrivateAnonymous, -1, IntPtr.Zero);
            if (memory == new IntPtr(-1) || memory.ToInt64() >= int.MaxValue)
                throw new InvalidOperationException("No memory below 2^31 for the gesture notification.");
            s_NotifyMemory = memory;
            return memory;
        }

        [DllImport("libc")]
        private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);
    }
}
