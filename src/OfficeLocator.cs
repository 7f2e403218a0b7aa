/*
 * Finds classic Outlook's executable through the machine-wide App Paths registry entry, then looks
 * for the mail control panel applet in the same folder. Both methods throw FileNotFoundException
 * instead of returning null.
 */
using System.IO;
using Microsoft.Win32;

namespace DalveTor
{
    internal static class OfficeLocator
    {
        public static string FindOutlook()
        {
            string path = null;
            // GetValue(null) reads the key's default value. A missing key or a non-string value
            // leaves path null, which the check below rejects.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\OUTLOOK.EXE"))
                if (key != null) path = key.GetValue(null) as string;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new FileNotFoundException("Klassisches Outlook (OUTLOOK.EXE) ist nicht installiert.", path);
            return path;
        }

        public static string FindMailApplet()
        {
            string path = Path.Combine(Path.GetDirectoryName(FindOutlook()), "MLCFG32.CPL");
            if (!File.Exists(path)) throw new FileNotFoundException("Die Outlook-Systemsteuerung (MLCFG32.CPL) wurde nicht gefunden.", path);
            return path;
        }
    }
}
