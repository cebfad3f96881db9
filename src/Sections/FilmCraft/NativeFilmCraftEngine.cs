/*
 * Wraps a native FilmCraft session behind IFilmCraftEngine. Create reads the library version,
 * opens a session and hands both to the private constructor. Each member except IsAvailable and
 * EngineVersion checks for disposal first. It then passes the session's raw handle to the matching
 * native function and converts the integer or pointer result into managed values.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DordaRia.Sections.FilmCraft
{

    public sealed class NativeFilmCraftEngine : IFilmCraftEngine, IDisposable
    {
        readonly FilmCraftSession _session;
        readonly string _version;
        bool _disposed;

        NativeFilmCraftEngine(FilmCraftSession session, string version)
        {
            _session = session;
            _version = version;
        }

        /// <summary>
        /// Zero pointers from fc_version or fc_create become exceptions, so a returned engine
        /// always holds a session.
        /// </summary>
        public static NativeFilmCraftEngine Create()
        {
            var ver = FilmCraftNative.fc_version();
            if (ver == IntPtr.Zero) throw new DllNotFoundException("filmcraft_orbit_ffi.dll not found");
            var verStr = FilmCraftNative.PtrToStringNoFree(ver);
            var session = FilmCraftNative.fc_create();
            if (session == IntPtr.Zero) throw new InvalidOperationException("fc_create returned null");
            return new NativeFilmCraftEngine(new FilmCraftSession(session), verStr);
        }

        public bool IsAvailable => true;
        public string EngineVersion => _version;

        public string Exec(string command, object? paramsObj)
        {
            ThrowIfDisposed();
            // A null params object is sent as an empty JSON object, never as null.
            var paramsJson = FilmCraftJson.Encode(paramsObj ?? new { });
            var p = FilmCraftNative.fc_exec(_session.DangerousGetHandle(), command, paramsJson);
            // The reply pointer goes through PtrToStringAndFree, whereas the version and LastError
            // strings are read with PtrToStringNoFree.
            return FilmCraftNative.PtrToStringAndFree(p);
        }

        public byte[]? RenderFrame(double seconds, float scale, out int w, out int h)
        {
            ThrowIfDisposed();
            w = 0; h = 0;
            var handle = _session.DangerousGetHandle();
            // Two-step protocol: the size query must return 1 with positive dimensions before a
            // buffer is allocated; otherwise the result is null.
            if (FilmCraftNative.fc_render_frame_size(handle, seconds, scale, out w, out h) != 1 || w <= 0 || h <= 0) return null;
            // Four bytes per pixel, computed in long so large frames do not overflow int;
            // 1920×1080 gives 8,294,400 bytes.
            var buf = new byte[(long)w * h * 4];
            if (FilmCraftNative.fc_render_frame(handle, seconds, scale, buf, (nuint)buf.Length) != 1) return null;
            return buf;
        }

        public ulong ExportStart(string paramsJson)
        {
            ThrowIfDisposed();
            return FilmCraftNative.fc_export_start(_session.DangerousGetHandle(), paramsJson);
        }

        public FilmCraftJobStatus ExportPoll(ulong jobId, out float progress, out double etaSecs)
        {
            ThrowIfDisposed();
            // Native codes 0–3 map to Running, Done, Failed and Cancelled; any other value becomes
            // Unknown.
            int s = FilmCraftNative.fc_export_poll(_session.DangerousGetHandle(), jobId, out progress, out etaSecs);
            return s switch
            {
                0 => FilmCraftJobStatus.Running,
                1 => FilmCraftJobStatus.Done,
                2 => FilmCraftJobStatus.Failed,
                3 => FilmCraftJobStatus.Cancelled,
                _ => FilmCraftJobStatus.Unknown,
            };
        }

        public bool ExportCancel(ulong jobId)
        {
            ThrowIfDisposed();
            // Only a native return value of 1 counts as success.
            return FilmCraftNative.fc_export_cancel(_session.DangerousGetHandle(), jobId) == 1;
        }

        public string LastError
        {
            get
            {
                ThrowIfDisposed();
                return FilmCraftNative.PtrToStringNoFree(FilmCraftNative.fc_last_error(_session.DangerousGetHandle()));
            }
        }

        void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
        public void Dispose()
        {
            // Repeated calls do nothing more: the session is disposed once, and later member calls
            // throw ObjectDisposedException.
            if (_disposed) return;
            _disposed = true;
            _session.Dispose();
        }
    }
}
