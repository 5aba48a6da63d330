/*
 * Creates a Windows shortcut named Zaldalia.lnk in the user's SendTo folder, pointing at the
 * running executable, by driving the WScript.Shell COM object through late binding.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zaldalia;

public static class SendToShortcut
{
    public static void Create()
    {
        string? sendToFolder = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
        if (string.IsNullOrEmpty(sendToFolder))
        {
            throw new InvalidOperationException("The SendTo folder is not available");
        }

        string shortcutPath = Path.Combine(sendToFolder, "Zaldalia.lnk");
        // When ProcessPath is null, this falls back to Zaldalia.exe in the app's base directory,
        // and TrimEnd prevents a doubled backslash.
        string target = Environment.ProcessPath ?? AppContext.BaseDirectory.TrimEnd('\\') + "\\Zaldalia.exe";

        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell is not available");
        object shell = Activator.CreateInstance(shellType)!;

        try
        {
            dynamic dyn = shell;
            dynamic shortcut = dyn.CreateShortcut(shortcutPath);
            shortcut.TargetPath = target;
            // The ",0" suffix selects the first icon resource in the target file.
            shortcut.IconLocation = target + ",0";
            shortcut.Description = "Check the document with Zaldalia";
            shortcut.Save();
        }
        finally
        {
            // The shell object is released in finally, so it is freed even if creating or saving
            // the shortcut throws.
            Marshal.ReleaseComObject(shell);
        }
    }
}
