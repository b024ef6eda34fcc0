/*
 * Declares records pairing a package feature's value key with its option definition and holding
 * values, a revision and available keys, plus a helper that reports whether an executable is
 * running. The helper lists processes by file name, then confirms each one by comparing its full
 * image path with the target's, ignoring case.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Companion.Launcher.Core;

public sealed record NativeModField(string Package, string Feature, string ValueKey, OptionDefinition Option);
public sealed record NativeModSnapshot(Dictionary<string, JsonElement> Values, string Revision, ISet<string> Available);

internal static class RunningImage
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(nint process, out uint code);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Leans toward true: any process with the matching name that cannot be opened or queried
    /// counts as running, unless its id has gone away.
    /// </summary>
    public static bool IsRunning(string executable)
    {
        var target = Path.GetFullPath(executable);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)))
            using (process)
            {
                // 0x1000 is the limited query-information access right, which is enough to read
                // the image path.
                var handle = OpenProcess(0x1000, false, process.Id);
                if (handle == nint.Zero)
                {
                    // Error 87 (invalid parameter) means the process id no longer exists, so the
                    // process is skipped.
                    if (Marshal.GetLastWin32Error() == 87)
                        continue;

                    return true;
                }
                try
                {
                    // 32768 characters covers the longest extended-length Windows path. The size
                    // goes in as the buffer capacity.
                    var path = new StringBuilder(32768);
                    var size = path.Capacity;
                    // If the path query fails, the process still counts as running when its exit
                    // code can't be read or is 259 (still active).
                    if (QueryFullProcessImageNameW(handle, 0, path, ref size))
                    {
                        if (string.Equals(Path.GetFullPath(path.ToString()), target, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    else if (!GetExitCodeProcess(handle, out var code) || code == 259)
                    {
                        return true;
                    }
                }
                finally
                {
                    CloseHandle(handle);
                }
            }

        return false;
    }
}
