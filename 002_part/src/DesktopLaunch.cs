/*
 * Reads a network address from a text file and creates, replaces or removes a desktop shortcut
 * that starts ELRATEC.exe with --auto. Configure uses the WScript.Shell COM object to inspect
 * existing FiveM shortcuts, copies a foreign FiveM.lnk to a backup before overwriting it, and
 * restores that backup when disabled. IsOwned recognizes shortcuts this code wrote, so disabling
 * removes only those.
 */
using System;
using System.IO;

internal static class DesktopLaunch
{
    /// <summary>
    /// Also the ownership marker IsOwned checks; changing it leaves earlier shortcuts unrecognized.
    /// </summary>
    private const string Description = "FiveM s WP Asset Protection";

    internal static string Network(string home)
    {
        // The file beside the executable wins over home\network.txt; null is returned when neither
        // exists.
        string copied = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elratec-network.txt");
        if (!File.Exists(copied))
        {
            copied = Path.Combine(home, "network.txt");
        }
        if (!File.Exists(copied))
        {
            return null;
        }
        Uri network;
        if (new FileInfo(copied).Length > 1024 || !Uri.TryCreate(File.ReadAllText(copied).Trim(), UriKind.Absolute, out network) ||
            ((network.Scheme != "https") && (network.Scheme != "http" || network.Host != "127.0.0.1")) ||
            network.UserInfo != "" || network.AbsolutePath != "/" || network.Query != "" || network.Fragment != "")
        {
            throw new InvalidDataException("Neplatná adresa sítě ELRATEC. Rozbal celý instalační balíček z portálu.");
        }
        return network.AbsoluteUri;
    }

    internal static string Configure(string desktop, string sharedDesktop, string home, string dest, string fiveM, bool enabled)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        string backup = Path.Combine(home, "desktop-FiveM.original.lnk");
        string original = Path.Combine(desktop, "FiveM.lnk");
        string own = Path.Combine(desktop, "FiveM s ELRATEC.lnk");
        // FiveM.lnk is kept as the target when it is ours or plainly launches fiveM without
        // arguments; a foreign or differently aimed FiveM.lnk, or one only on the shared desktop,
        // switches to the separate shortcut.
        string target = original;
        if (File.Exists(original))
        {
            dynamic link = shell.CreateShortcut(original);
            if (!IsOwned(link, home) &&
                (!string.Equals((string)link.TargetPath, fiveM, StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty((string)link.Arguments)))
            {
                target = own;
            }
        }
        else if (File.Exists(Path.Combine(sharedDesktop, "FiveM.lnk")))
        {
            target = own;
        }
        // Disabling restores the backup over an owned FiveM.lnk (File.Replace consumes the
        // backup), deletes other owned shortcuts, and returns null.
        if (!enabled)
        {
            foreach (string path in new[] { original, own })
            {
                if (!File.Exists(path) || !IsOwned(shell.CreateShortcut(path), home))
                {
                    continue;
                }
                if (path == original && File.Exists(backup))
                {
                    File.Replace(backup, path, null);
                }
                else
                {
                    File.Delete(path);
                }
            }
            return null;
        }
        // A foreign shortcut under our own name aborts; a foreign FiveM.lnk is backed up only
        // once, so an existing backup is never overwritten.
        if (File.Exists(target) && !IsOwned(shell.CreateShortcut(target), home))
        {
            if (target == own)
            {
                throw new IOException("Na ploše už existuje vlastní zástupce FiveM s ELRATEC.");
            }
            if (!File.Exists(backup))
            {
                File.Copy(target, backup);
            }
        }
        // Saving under a unique temporary name first means a failed Save leaves the target
        // untouched; the finally delete is a no-op after a move or replace.
        string temporary = Path.Combine(desktop, "ELRATEC-" + Guid.NewGuid().ToString("N") + ".lnk");
        try
        {
            dynamic shortcut = shell.CreateShortcut(temporary);
            shortcut.TargetPath = Path.Combine(dest, "ELRATEC.exe");
            shortcut.Arguments = "--auto";
            shortcut.Description = Description;
            shortcut.WorkingDirectory = dest;
            shortcut.IconLocation = (File.Exists(fiveM) ? fiveM : Path.Combine(dest, "ELRATEC.exe")) + ",0";
            shortcut.Save();
            if (File.Exists(target))
            {
                File.Replace(temporary, target, null);
            }
            else
            {
                File.Move(temporary, target);
            }
        }
        finally
        {
            File.Delete(temporary);
        }
        // Yields "FiveM" or "FiveM s ELRATEC", depending on the target chosen above.
        return Path.GetFileNameWithoutExtension(target);
    }

    private static bool IsOwned(dynamic link, string home)
    {
        string target = link.TargetPath;
        // All four conditions must hold; the target may sit at any depth under home\app.
        return link.Description == Description && link.Arguments == "--auto" &&
               target.StartsWith(Path.Combine(home, "app") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(Path.GetFileName(target), "ELRATEC.exe", StringComparison.OrdinalIgnoreCase);
    }
}
