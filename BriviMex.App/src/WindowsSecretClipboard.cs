using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace BriviMex.App
{
    /// <summary>
    /// Win32 clipboard for secrets. Besides the text it sets the registered formats that keep the
    /// copy out of clipboard monitors, the clipboard history (Win+V) and the cloud clipboard.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WindowsSecretClipboard : ISecretClipboard
    {
        private const uint CF_UNICODETEXT = 13;
        private const uint GMEM_MOVEABLE = 0x0002;
        /// <summary>Another program may hold the clipboard for a moment; tries this many times.</summary>
        private const int OpenAttempts = 10;

        private readonly IntPtr m_hWnd;

        public WindowsSecretClipboard(IntPtr hWnd) => m_hWnd = hWnd;

        public Task SetAsync(string str) => SetAsync(str != null ? str.ToCharArray() : new char[0], true);

        public Task SetAsync(char[] chars) => SetAsync(chars ?? new char[0], false);

        public async Task<string?> GetAsync()
        {
            char[] v = await ReadTextAsync();
            if (v == null) return null;
            try { return new string(v); }
            finally { Array.Clear(v, 0, v.Length); }
        }

        /// <summary>Hashes the clipboard text without making a string of it.</summary>
        public async Task<byte[]?> GetHashAsync()
        {
            char[] v = await ReadTextAsync();
            if (v == null) return null;
            try { return SecretHash.Of(v); }
            finally { Array.Clear(v, 0, v.Length); }
        }

        public async Task ClearAsync()
        {
            await OpenAsync();
            try
            {
                if (!EmptyClipboard()) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { CloseClipboard(); }
        }

        /// <summary>bOwnCopy: the array is this class's copy of a string and is wiped afterwards.</summary>
        private async Task SetAsync(char[] v, bool bOwnCopy)
        {
            try
            {
                await OpenAsync();
                try
                {
                    // EmptyClipboard makes this window the owner, which SetClipboardData needs.
                    if (!EmptyClipboard()) throw new Win32Exception(Marshal.GetLastWin32Error());
                    PutData(CF_UNICODETEXT, AllocText(v));
                    // Only its presence matters for the exclusion format; the other two read a
                    // DWORD, 0 meaning "no".
                    PutData(RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing"), AllocDword(0));
                    PutData(RegisterClipboardFormat("CanIncludeInClipboardHistory"), AllocDword(0));
                    PutData(RegisterClipboardFormat("CanUploadToCloudClipboard"), AllocDword(0));
                }
                finally { CloseClipboard(); }
            }
            finally
            {
                if (bOwnCopy) Array.Clear(v, 0, v.Length);
            }
        }

        /// <summary>Null when the clipboard holds no text, so the caller leaves it alone.</summary>
        private async Task<char[]> ReadTextAsync()
        {
            await OpenAsync();
            try
            {
                if (!IsClipboardFormatAvailable(CF_UNICODETEXT)) return null;
                IntPtr h = GetClipboardData(CF_UNICODETEXT);
                if (h == IntPtr.Zero) return null;
                IntPtr p = GlobalLock(h);
                if (p == IntPtr.Zero) return null;
                try
                {
                    int nMax = (int)Math.Min((long)GlobalSize(h) / 2, int.MaxValue);
                    int n = 0;
                    // The text ends at the first NUL, not at the end of the block.
                    while (n < nMax && Marshal.ReadInt16(p, n * 2) != 0) n++;
                    char[] v = new char[n];
                    Marshal.Copy(p, v, 0, n);
                    return v;
                }
                finally { GlobalUnlock(h); }
            }
            finally { CloseClipboard(); }
        }

        private async Task OpenAsync()
        {
            for (int i = 0; ; i++)
            {
                if (OpenClipboard(m_hWnd)) return;
                if (i + 1 >= OpenAttempts) throw new Win32Exception(Marshal.GetLastWin32Error());
                await Task.Delay(20);
            }
        }

        private static void PutData(uint uFormat, IntPtr hMem)
        {
            // On success the system owns the memory; on failure it is still ours to free.
            if (SetClipboardData(uFormat, hMem) != IntPtr.Zero) return;
            int nErr = Marshal.GetLastWin32Error();
            GlobalFree(hMem);
            throw new Win32Exception(nErr);
        }

        private static IntPtr AllocDword(int nValue) => AllocGlobal(BitConverter.GetBytes(nValue));

        private static IntPtr AllocGlobal(byte[] pb)
        {
            IntPtr h = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)pb.Length);
            if (h == IntPtr.Zero) throw new OutOfMemoryException();
            IntPtr p = GlobalLock(h);
            Marshal.Copy(pb, 0, p, pb.Length);
            GlobalUnlock(h);
            return h;
        }

        /// <summary>CF_UNICODETEXT wants the text NUL-terminated.</summary>
        private static IntPtr AllocText(char[] v)
        {
            IntPtr h = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)((v.Length + 1) * 2));
            if (h == IntPtr.Zero) throw new OutOfMemoryException();
            IntPtr p = GlobalLock(h);
            Marshal.Copy(v, 0, p, v.Length);
            Marshal.WriteInt16(p, v.Length * 2, 0);
            GlobalUnlock(h);
            return h;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint uFormat);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool IsClipboardFormatAvailable(uint uFormat);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint RegisterClipboardFormat(string lpszFormat);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr GlobalSize(IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);
    }
}
