/*
 * Host versions of the app's platform services, which Phone.Start registers with
 * DependencyService. Files and the device identifier are kept under Phone.DataFolder, so
 * Phone.Start must have set it before any of these run. The status bar and keyboard services only
 * record each request in static properties, which the host can read back.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DrariRix.Services;
using Xamarin.Forms;

namespace DrariRix.Host
{
    //Files of the app, in the folder "files" of the app's data folder.
    public class HostFileManager : IFileManager
    {
        /// <summary>
        /// Rebuilt on every access. CreateDirectory does nothing when the folder exists, so a
        /// removed folder simply comes back.
        /// </summary>
        static string Folder => Directory.CreateDirectory(Path.Combine(Phone.DataFolder, "files")).FullName;

        /// <summary>
        /// Path.GetFileName keeps only the last part of the name. "a/x.bin" and "b/x.bin" therefore
        /// both map to the same file, folder/x.bin.
        /// </summary>
        static string PathOf(string filename) => Path.Combine(Folder, Path.GetFileName(filename));

        public bool SaveFile(string filename, byte[] data)
        {
            File.WriteAllBytes(PathOf(filename), data);
            return true;
        }

        public Task<Stream> LoadStreamFromFile(string filename)
        {
            // A missing file gives a finished task holding null instead of throwing. A stream that
            // is opened belongs to the caller, who must dispose it.
            return Task.FromResult<Stream>(IsFileExists(filename) ? File.OpenRead(PathOf(filename)) : null);
        }

        public byte[] LoadBytesFromFile(string filename)
        {
            return IsFileExists(filename) ? File.ReadAllBytes(PathOf(filename)) : null;
        }

        public bool DeleteFile(string filename)
        {
            if (!IsFileExists(filename))
                return false;

            File.Delete(PathOf(filename));
            return true;
        }

        public bool IsFileExists(string filename)
        {
            // A null or empty name gives false without touching the disk. Through this check,
            // loading such a name gives null and deleting it gives false.
            return !string.IsNullOrEmpty(filename) && File.Exists(PathOf(filename));
        }

        public bool DeleteAllFiles()
        {
            // Only files directly in the folder are deleted; subfolders stay.
            foreach (var file in Directory.GetFiles(Folder))
                File.Delete(file);

            return true;
        }
    }

    //The device's identifier, made once and kept in the app's data folder.
    public class HostDevice : IDevice
    {
        public string GetIdentifier()
        {
            // The identifier is created on the first call and read back on every later call.
            // Phone.SendPushToken builds its "token-" value from it.
            var file = Path.Combine(Phone.DataFolder, "device-id");
            if (!File.Exists(file))
                File.WriteAllText(file, Guid.NewGuid().ToString());

            // Trim drops any whitespace or line break added if the file is edited by hand.
            return File.ReadAllText(file).Trim();
        }
    }

    //This machine has no status bar: it keeps what it is asked.
    public class HostUserInterface : IUserInterface
    {
        public static Color StatusBarColor { get; private set; }
        public static bool StatusBarVisibility { get; private set; }

        public void SetStatusBar(Color color, bool visibility)
        {
            StatusBarColor = color;
            StatusBarVisibility = visibility;
        }
    }

    //This machine has no soft keyboard: it counts the requests.
    public class HostKeyboard : IDismissKeyboard
    {
        public static int Dismissed { get; private set; }

        public void Dismiss()
        {
            Dismissed++;
        }
    }
}
