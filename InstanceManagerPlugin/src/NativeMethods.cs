/*
 * Calls into the C library for the process's real and effective user and group IDs, and resolves a
 * symbolic link's target, giving back the path it was given when readlink fails or yields only
 * whitespace.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace InstanceManagerPlugin
{
    internal static class NativeMethods
    {
        internal const string LIBC = "libc";

        [DllImport(LIBC)]
        internal static extern int getuid();

        [DllImport(LIBC)]
        internal static extern int geteuid();

        [DllImport(LIBC)]
        internal static extern int getgid();

        [DllImport(LIBC)]
        internal static extern int getegid();

        [DllImport(LIBC, CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = true)]
        private static extern long readlink(string path, byte[] buf, ulong bufsiz);

        internal static string ResolveSymbolicLinks(string Pathname)
        {
            byte[] buffer = new byte[4096];
            long length = readlink(Pathname, buffer, (ulong)buffer.Length);
            // A return of -1 means failure and 0 means nothing was read; both fall through to the
            // original path.
            if (length > 0)
            {
                // Only the returned byte count is decoded because readlink writes no terminating
                // null.
                string result = System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
                if (string.IsNullOrWhiteSpace(result))
                    return Pathname;
                else
                    return result;
            }
            return Pathname;
        }


    }
}
