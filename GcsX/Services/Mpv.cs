/*
 * Declares the libmpv entry points, constants and structs that playback and rendering go through,
 * plus two helpers that handle native string memory. A session creates a handle with mpv_create,
 * sets options, calls mpv_initialize, then issues commands and property calls and pulls events
 * with mpv_wait_event until shutdown. Frames come out through a render context created on that
 * handle, which signals new frames through its update callback. Render calls take a RenderParam
 * array, and mpv_terminate_destroy releases the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace GcsX.Services;

/// <summary>
/// The libmpv C API calls the camera sessions use (client.h and render.h). The library name
/// resolves to the libmpv that MpvLibraryLoader loaded, so MpvLibraryLoader.TryLoadLocal() must
/// have succeeded before any call.
/// </summary>
internal static class Mpv
{
    /// <summary>
    /// Compared with Event.EventId; libmpv returns EventNone when mpv_wait_event times out with
    /// nothing queued.
    /// </summary>
    public const int EventNone = 0;
    public const int EventShutdown = 1;
    public const int EventEndFile = 7;
    public const int EventPropertyChange = 22;
    /// <summary>
    /// Values of the reason field in the data an EventEndFile event points to.
    /// </summary>
    public const int EndFileReasonEof = 0;
    public const int EndFileReasonError = 4;
    /// <summary>
    /// Passed to mpv_observe_property, this makes change events only report that the property
    /// changed, with no value attached.
    /// </summary>
    public const int FormatNone = 0;

    /// <summary>
    /// libmpv reads a render parameter array up to an entry whose type is RenderParamInvalid, so
    /// every array must end with one.
    /// </summary>
    public const int RenderParamInvalid = 0;
    public const int RenderParamApiType = 1;
    public const int RenderParamSwSize = 17;
    public const int RenderParamSwFormat = 18;
    public const int RenderParamSwStride = 19;
    public const int RenderParamSwPointer = 20;
    /// <summary>
    /// Bit tested in the result of mpv_render_context_update; when it is set, a new frame is ready
    /// to render.
    /// </summary>
    public const ulong RenderUpdateFrame = 1;

    /// <summary>
    /// Field order and sizes mirror the C mpv_event, so a pointer from mpv_wait_event can be read
    /// as this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Event
    {
        public int EventId;
        public int Error;
        public ulong ReplyUserdata;
        public IntPtr Data;
    }

    /// <summary>
    /// Data points to the parameter's value, not the value itself.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RenderParam
    {
        public int Type;
        public IntPtr Data;

        public RenderParam(int type, IntPtr data)
        {
            Type = type;
            Data = data;
        }
    }

    /// <summary>
    /// Native code keeps only the function pointer, so the delegate passed as the update callback
    /// must stay referenced for as long as it is set.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void RenderUpdateFn(IntPtr callbackCtx);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern IntPtr mpv_create();

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern int mpv_initialize(IntPtr ctx);

    /// <summary>
    /// Options set this way take effect when given before mpv_initialize.
    /// </summary>
    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern int mpv_set_option_string(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    /// <summary>args holds UTF-8 strings and ends with a null entry, as the C array does.</summary>
    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern int mpv_command(IntPtr ctx, IntPtr[] args);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern int mpv_set_property_string(IntPtr ctx,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string data);

    /// <summary>Returns a string that mpv_free releases, or null when the property has no value.</summary>
    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern IntPtr mpv_get_property_string(IntPtr ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern void mpv_free(IntPtr data);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern int mpv_observe_property(IntPtr ctx, ulong replyUserdata,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int format);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern IntPtr mpv_wait_event(IntPtr ctx, double timeout);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern void mpv_wakeup(IntPtr ctx);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern void mpv_terminate_destroy(IntPtr ctx);

    /// <summary>
    /// parameters points to a RenderParam array ending in a RenderParamInvalid entry.
    /// </summary>
    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern int mpv_render_context_create(out IntPtr res, IntPtr mpv, IntPtr parameters);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern void mpv_render_context_set_update_callback(IntPtr ctx, RenderUpdateFn? callback, IntPtr callbackCtx);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern ulong mpv_render_context_update(IntPtr ctx);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern int mpv_render_context_render(IntPtr ctx, IntPtr parameters);

    [DllImport(MpvLibraryLoader.ImportName)]
    public static extern void mpv_render_context_free(IntPtr ctx);

    public static int Command(IntPtr ctx, params string[] args)
    {
        // One extra slot stays IntPtr.Zero as the null terminator; Command(ctx, "stop") builds {
        // "stop", 0 }.
        var p = new IntPtr[args.Length + 1];
        try
        {
            for (int i = 0; i < args.Length; i++) p[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            return mpv_command(ctx, p);
        }
        finally
        {
            // Freeing every slot is fine even after a failed copy, because slots not yet filled
            // and the terminator are IntPtr.Zero, which FreeCoTaskMem ignores.
            foreach (var a in p) Marshal.FreeCoTaskMem(a);
        }
    }

    public static string? GetString(IntPtr ctx, string name)
    {
        IntPtr p = mpv_get_property_string(ctx, name);
        if (p == IntPtr.Zero) return null;
        // The text is copied into a managed string first, so freeing the native buffer afterwards
        // is fine.
        try { return Marshal.PtrToStringUTF8(p); }
        finally { mpv_free(p); }
    }
}
