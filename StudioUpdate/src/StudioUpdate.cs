/*
 * Runs a four-argument update: the installed executable path, the installer path, the expected
 * lowercase SHA-256 hex and the target version. The installer is hashed and stays open read-only,
 * so other processes cannot write to it until setup finishes. If the hash and file name match and
 * the installed version is older, the studio is stopped with "--stop", its files are polled until
 * they unlock, and the installer runs silently into the studio's folder. The new version is then
 * checked, the installer is deleted and the studio is relaunched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Evtatia {
static class StudioUpdate {
    private static Process Start(string file, string args, string directory) {
        var info = new ProcessStartInfo(file, args);
        info.WorkingDirectory = directory;
        info.UseShellExecute = false;
        return Process.Start(info);
    }

    private static void AwaitUnlock(string file) {
        // Tries a write open up to 240 times, 250 ms apart (about one minute); an IOException
        // means another process still holds the file.
        for (int i = 0; i < 240; i++) {
            try {
                using (File.Open(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) return;
            } catch (IOException) {
                Thread.Sleep(250);
            }
        }
        throw new IOException("EVTATIA всё ещё работает. Завершите студию и повторите обновление.");
    }

    [STAThread]
    static int Main(string[] args) {
        // Exit code 2 means a wrong argument count; every other failure returns 1.
        if (args.Length != 4) return 2;
        string parent = Path.GetFullPath(args[0]);
        string installer = Path.GetFullPath(args[1]);
        string directory = Path.GetDirectoryName(parent);
        bool replacing = false;
        try {
            using (var file = File.Open(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) {
                string hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                // The hash must equal args[2] exactly (ordinal), while the installer's file name
                // is compared ignoring case.
                if (hash != args[2] || !string.Equals(Path.GetFileNameWithoutExtension(installer), hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Файл обновления изменился. Скачайте обновление ещё раз.");
                var expected = new Version(args[3] + ".0");
                if (new Version(FileVersionInfo.GetVersionInfo(parent).FileVersion) >= expected)
                    throw new InvalidDataException("Установленная версия уже актуальна.");
                // Only failures from here on are shown to the user and followed by a relaunch
                // attempt.
                replacing = true;
                using (var app = Start(parent, "--stop", directory))
                    if (!app.WaitForExit(95000) || app.ExitCode != 0) throw new IOException("Не удалось закрыть студию.");
                AwaitUnlock(parent);
                AwaitUnlock(Path.Combine(directory, "runtime", "node.exe"));
                using (var setup = Start(installer, "/S /D=" + directory, directory)) {
                    setup.WaitForExit();
                    // Success needs both a zero exit code and an installed version exactly equal
                    // to the target.
                    if (setup.ExitCode != 0 || new Version(FileVersionInfo.GetVersionInfo(parent).FileVersion) != expected)
                        throw new IOException("Установщик не завершил обновление.");
                }
            }
            // An installer that cannot be deleted is left behind without failing the update.
            try { File.Delete(installer); } catch (IOException) { }
            Start(parent, "", directory).Dispose();
            return 0;
        } catch (Exception error) {
            if (replacing) {
                MessageBox.Show(error.Message, "Обновление EVTATIA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                if (File.Exists(parent)) {
                    try { Start(parent, "", directory).Dispose(); } catch (Exception) { }
                }
            }
            return 1;
        }
    }
}
}
