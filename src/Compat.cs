#if NETFRAMEWORK
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>The modern members the launcher calls that net48 and Polyfill do not have.</summary>
public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class Compat
{
    extension(Path)
    {
        /// <summary>A drive or UNC root on Windows, a leading '/' elsewhere.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
    }

    extension(Application)
    {
        /// <summary>net48 takes its DPI mode from the manifest, so nothing changes here.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(FileSystemInfo info)
    {
        /// <summary>Null unless the path is a symbolic link; Mono reports a missing path as
        /// attributes -1.</summary>
        public string? LinkTarget => (int)info.Attributes != -1 && info.Attributes.HasFlag(FileAttributes.ReparsePoint)
            ? ReadLink(info.FullName) : null;
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog always shows its description inside the window.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Type type)
    {
        public MethodInfo? GetMethod(string name, BindingFlags flags, Type[] types) => type.GetMethod(name, flags, null, types, null);
    }

    extension(StringBuilder builder)
    {
        public StringBuilder Append(IFormatProvider provider, FormattableString text) => builder.Append(text.ToString(provider));
    }

    [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
    private static extern int readlink(string path, byte[] buffer, int size);

    /// <summary>The link's target where libc answers; an empty text, still a link, elsewhere.</summary>
    private static string ReadLink(string path)
    {
        try
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, buffer.Length);
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : "";
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { return ""; }
    }
}
#endif
