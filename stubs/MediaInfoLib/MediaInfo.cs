/*
 * Stand-in for the MediaInfo library's .NET binding (class MediaInfoLib.MediaInfo and enum
 * StreamKind), which no NuGet registry serves. It calls the system libmediainfo
 * (libmediainfo.so.0, Debian package libmediainfo0v5) through the library's public C API, using
 * the MediaInfoA_* entry points with the library switched to UTF-8 strings. Only the members the
 * program calls are provided: Open, Get(StreamKind, int, string), Option and Close.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MediaInfoLib
{
    /// <summary>
    /// Kind of stream, with the numeric values of the native MediaInfo_stream_t enum.
    /// </summary>
    public enum StreamKind
    {
        General = 0,
        Video = 1,
        Audio = 2,
        Text = 3,
        Other = 4,
        Image = 5,
        Menu = 6
    }

    /// <summary>
    /// One handle of the native MediaInfo library.
    /// </summary>
    public class MediaInfo
    {
        private const string Lib = "libmediainfo.so.0";

        // Native MediaInfo_info_t values used by Get(StreamKind, int, string):
        // the value is returned as text, and the parameter is looked up by name.
        private const int InfoText = 1;
        private const int InfoName = 0;

        [DllImport(Lib, EntryPoint = "MediaInfoA_New")]
        private static extern IntPtr NativeNew();

        [DllImport(Lib, EntryPoint = "MediaInfoA_Delete")]
        private static extern void NativeDelete(IntPtr handle);

        [DllImport(Lib, EntryPoint = "MediaInfoA_Open")]
        private static extern UIntPtr NativeOpen(IntPtr handle, byte[] fileName);

        [DllImport(Lib, EntryPoint = "MediaInfoA_Close")]
        private static extern void NativeClose(IntPtr handle);

        [DllImport(Lib, EntryPoint = "MediaInfoA_Get")]
        private static extern IntPtr NativeGet(IntPtr handle, int streamKind, UIntPtr streamNumber,
            byte[] parameter, int kindOfInfo, int kindOfSearch);

        [DllImport(Lib, EntryPoint = "MediaInfoA_Option")]
        private static extern IntPtr NativeOption(IntPtr handle, byte[] option, byte[] value);

        private static readonly object charSetLock = new object();
        private static bool charSetDone;

        private IntPtr handle;

        public MediaInfo()
        {
            EnsureUtf8();
            handle = NativeNew();
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException("MediaInfoA_New failed");
        }

        ~MediaInfo()
        {
            if (handle != IntPtr.Zero)
            {
                NativeDelete(handle);
                handle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Opens and parses a file. Returns 1 on success, 0 when the file could not be opened.
        /// </summary>
        public int Open(string fileName)
        {
            lock (this)
                return (int)NativeOpen(handle, ToUtf8(fileName)).ToUInt64();
        }

        /// <summary>
        /// Closes the opened file; the handle can open another file afterwards.
        /// </summary>
        public void Close()
        {
            lock (this)
                NativeClose(handle);
        }

        /// <summary>
        /// Value of the named parameter of the given stream, as text; empty when absent.
        /// </summary>
        public string Get(StreamKind streamKind, int streamNumber, string parameter)
        {
            lock (this)
                return FromUtf8(NativeGet(handle, (int)streamKind, new UIntPtr((uint)streamNumber),
                    ToUtf8(parameter), InfoText, InfoName));
        }

        /// <summary>
        /// Sets or queries a library option (for example "Info_Version").
        /// </summary>
        public string Option(string option, string value)
        {
            lock (this)
                return FromUtf8(NativeOption(handle, ToUtf8(option), ToUtf8(value)));
        }

        // The MediaInfoA_* functions read and write the locale's multibyte encoding unless the
        // global option "CharSet" is "UTF-8"; set it once, before any other call.
        private static void EnsureUtf8()
        {
            lock (charSetLock)
            {
                if (charSetDone) return;
                NativeOption(IntPtr.Zero, ToUtf8("CharSet"), ToUtf8("UTF-8"));
                charSetDone = true;
            }
        }

        private static byte[] ToUtf8(string s)
        {
            s = s ?? string.Empty;
            byte[] bytes = new byte[Encoding.UTF8.GetByteCount(s) + 1];
            Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
            return bytes;
        }

        // The returned buffer belongs to the library and stays valid only until the next call
        // on the same handle, so it is copied at once.
        private static string FromUtf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return string.Empty;
            int len = 0;
            while (Marshal.ReadByte(p, len) != 0) len++;
            if (len == 0) return string.Empty;
            byte[] bytes = new byte[len];
            Marshal.Copy(p, bytes, 0, len);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
