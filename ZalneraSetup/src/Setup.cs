/*
 * Installs, updates or removes the plugin files under the shared application-data OBS plugins
 * folder, and refuses to act while either of two named processes is running. Main offers different
 * choices depending on whether the plugin DLL already exists. Install first copies each embedded
 * resource to a staged copy beside its destination, then swaps the copies in, and undoes completed
 * swaps if anything throws. Removal deletes only the listed files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal class Setup
{
    /// <summary>
    /// Each name serves as both the manifest resource read in Install and the installed file name;
    /// rollback walks this array backwards using the count of files already swapped in.
    /// </summary>
    private static readonly string[] files = { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "ZalneraStation.exe", "zalnera.dll" };

    private static string Destination(string folder, string file)
    {
        // The plugin DLL sits directly in the folder, while the rest go under a subfolder, e.g.
        // folder\ZalneraStation\WebView2Loader.dll.
        return file == "zalnera.dll" ? Path.Combine(folder, file) : Path.Combine(folder, "ZalneraStation", file);
    }

    private static void Install(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "ZalneraStation"));
        // A random suffix keeps staged copies apart from existing files, and CreateNew makes the
        // open fail rather than overwrite.
        string temp = "." + Guid.NewGuid().ToString("N");
        int installed = 0;

        try
        {
            foreach (string file in files)
            {
                string target = Destination(folder, file);
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
                using (FileStream output = File.Open(target + temp, FileMode.CreateNew, FileAccess.Write))
                {
                    input.CopyTo(output);
                }
            }

            // Swapping starts only after every file is staged, so a failed copy leaves the
            // installed files untouched.
            foreach (string file in files)
            {
                string target = Destination(folder, file);
                // File.Replace keeps the previous version as a .bak file so the catch block can
                // restore it.
                if (File.Exists(target)) File.Replace(target + temp, target, target + temp + ".bak");
                else File.Move(target + temp, target);
                installed++;
            }
        }
        catch
        {
            // Restores each swapped file from its backup where one exists, otherwise deletes the
            // newly moved file.
            for (int i = installed - 1; i >= 0; i--)
            {
                string target = Destination(folder, files[i]);
                if (File.Exists(target + temp + ".bak")) File.Replace(target + temp + ".bak", target, null);
                else File.Delete(target);
            }
            throw;
        }
        finally
        {
            foreach (string file in files)
            {
                string target = Destination(folder, file);
                File.Delete(target + temp);
                // Backups are removed only after a complete install.
                if (installed == files.Length) File.Delete(target + temp + ".bak");
            }
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        const string title = "Zalnera · OBS Studio x64";
        try
        {
            string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "obs-studio", "plugins", "zalnera", "bin", "64bit", "zalnera.dll");
            if (Process.GetProcessesByName("obs64").Length > 0 || Process.GetProcessesByName("ZalneraStation").Length > 0)
            {
                MessageBox.Show("Заверши эфир и закрой OBS Studio перед установкой или удалением Zalnera.", title);
                return;
            }
            bool exists = File.Exists(target);
            var choice = MessageBox.Show(
                (exists ? "Да — обновить Zalnera.\nНет — удалить плагин.\nОтмена — выйти." : "Установить Zalnera для OBS Studio на этом компьютере?") + "\n\n" + target,
                title,
                exists ? MessageBoxButtons.YesNoCancel : MessageBoxButtons.OKCancel);
            // A fresh install shows OK/Cancel, so OK falls through to Install; with the plugin
            // present, Yes updates.
            if (choice == DialogResult.Cancel) return;

            if (exists && choice == DialogResult.No)
            {
                foreach (string file in files)
                {
                    string installed = Destination(Path.GetDirectoryName(target), file);
                    if (File.Exists(installed)) File.Delete(installed);
                }
                MessageBox.Show("Плагин удалён. Сцены OBS и профиль музыки в %LOCALAPPDATA%\\Zalnera\\StationLab сохранены.", title);
                return;
            }

            Install(Path.GetDirectoryName(target));
            MessageBox.Show("Готово! Открой OBS → Источники → + → Zalnera. Вставь ссылку виджета OBS и гостевую ссылку из плеера.\n\nМузыкальные аккаунты — в свойствах источника. Управление волной — Док-панели → Zalnera.", title);
        }
        catch (Exception exception)
        {
            // Exceptions rethrown by Install are also shown here.
            MessageBox.Show(exception.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
