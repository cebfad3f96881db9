/*
 * Declares the calls into the native library that the engine bridge uses and wraps its session
 * pointer in a handle that owns it. The session is created and destroyed by the library, and the
 * handle releases it through fc_destroy. Command results come back as native ANSI strings and are
 * converted with one of two helpers, one of which also frees the string.
 */
namespace DordaRia.Sections.FilmCraft
{
    using System;
    using Microsoft.Win32.SafeHandles;
    using System.Runtime.InteropServices;

    /// <summary>Owned native session. Free exactly once.</summary>
    public sealed class FilmCraftSession : SafeHandleZeroOrMinusOneIsInvalid
    {
        FilmCraftSession() : base(ownsHandle: true) { }
        /// <summary>
        /// SetHandle stores the raw pointer; because the base treats zero and -1 as invalid, such a
        /// pointer makes IsInvalid true and ReleaseHandle is not run.
        /// </summary>
        internal FilmCraftSession(IntPtr handle) : base(ownsHandle: true) { SetHandle(handle); }
        /// <summary>
        /// SafeHandle calls this once when the handle is disposed or finalized; returning true
        /// reports the release as successful.
        /// </summary>
        protected override bool ReleaseHandle() { FilmCraftNative.fc_destroy(handle); return true; }
    }

    internal static class FilmCraftNative
    {
        /// <summary>
        /// The runtime resolves this base name to the platform's library file, such as a .dll on
        /// Windows.
        /// </summary>
        const string Dll = "filmcraft_orbit_ffi";

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr fc_create();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void fc_destroy(IntPtr s);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr fc_exec(IntPtr s, [MarshalAs(UnmanagedType.LPStr)] string cmd, [MarshalAs(UnmanagedType.LPStr)] string paramsJson);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void fc_free_string(IntPtr p);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr fc_last_error(IntPtr s);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr fc_version();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fc_render_frame_size(IntPtr s, double seconds, float scale, out int w, out int h);

        /// <summary>
        /// The caller allocates outBuf and passes its length in outLen; with the interface's 4
        /// bytes per pixel, a 1920x1080 frame needs 8,294,400 bytes.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fc_render_frame(IntPtr s, double seconds, float scale, [Out] byte[] outBuf, nuint outLen);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern ulong fc_export_start(IntPtr s, [MarshalAs(UnmanagedType.LPStr)] string paramsJson);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fc_export_poll(IntPtr s, ulong jobId, out float progress, out double etaSecs);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int fc_export_cancel(IntPtr s, ulong jobId);

        /// <summary>
        /// For strings the caller owns: the text is copied into a managed string before
        /// fc_free_string releases the native memory, and a zero pointer returns empty without any
        /// free call.
        /// </summary>
        internal static string PtrToStringAndFree(IntPtr p)
        {
            if (p == IntPtr.Zero) return string.Empty;
            var s = Marshal.PtrToStringAnsi(p) ?? string.Empty;
            fc_free_string(p);
            return s;
        }

        /// <summary>
        /// Same conversion without freeing, for pointers whose memory the caller must not release.
        /// </summary>
        internal static string PtrToStringNoFree(IntPtr p) =>
            p == IntPtr.Zero ? string.Empty : (Marshal.PtrToStringAnsi(p) ?? string.Empty);
    }
}
