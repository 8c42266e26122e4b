using System.Runtime.InteropServices;

/// <summary>Windows calls of Program: a visible console (--console) and the port-in-use message box.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// Program calls this only for --console, giving the process a visible console.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern bool AllocConsole();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
