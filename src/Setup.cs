/*
 * Installs a Premiere Pro extension whose files are embedded in this assembly as gzip-compressed
 * resources, putting them in the current user's CEP extensions folder. Main uses message boxes to
 * choose between installing, reinstalling or uninstalling. Extract unpacks every resource into a
 * folder. EnableUnsignedExtensions then asks the user before setting PlayerDebugMode in the
 * registry for each CSXS version. Any exception reaches Main's catch, which reports it and returns
 * exit code 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

// Installateur en une ligne : copie l'extension embarquée dans le dossier des
// extensions Premiere Pro puis active le mode développeur pour des versions
// récentes. Relançable en mise à jour.

static class Setup
{
    private const string Title = "SilenceProCut pour Premiere Pro";
    /// <summary>
    /// Name of the install folder; Main treats an existing folder with this name as an existing
    /// install.
    /// </summary>
    private const string Id = "com.silencecut.premiere";

    /// <summary>
    /// Windows Forms message boxes need the main thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        try
        {
            // With exactly "/extract dir", the resources are unpacked into the full path of dir
            // with no dialogs and no registry change; for example, "/extract out" writes into an
            // out folder under the current directory.
            if (args.Length == 2 && args[0] == "/extract")
            {
                Extract(Path.GetFullPath(args[1]));
                return 0;
            }

            // Roaming AppData is per user, so no administrator rights are needed.
            string extensions = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                             "Adobe", "CEP", "extensions");
            string target = Path.Combine(extensions, Id);

            if (Directory.Exists(target))
            {
                // Yes falls through to Extract, which writes over the existing folder.
                DialogResult choice = Ask("SilenceProCut est déjà installé.\n\nOui : réinstaller / mettre à jour\nNon : désinstaller\nAnnuler : ne rien faire",
                                          MessageBoxButtons.YesNoCancel);
                if (choice == DialogResult.Cancel) return 0;
                if (choice == DialogResult.No)
                {
                    // This deletes recursively; if Premiere still holds a file open, it throws and
                    // the catch below shows the message.
                    Directory.Delete(target, true);
                    Info("SilenceProCut a été désinstallé.");
                    return 0;
                }
            }
            else if (Ask("Installer SilenceProCut pour l'utilisateur actuel ?",
                         MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return 0;
            }

            Cursor.Current = Cursors.WaitCursor;
            Extract(target);
            // This is false only when the user declines the developer-mode prompt.
            bool enabled = EnableUnsignedExtensions();
            Cursor.Current = Cursors.Default;

            Info("Installation terminée.\n\nRedémarrez Premiere Pro, puis ouvrez :\nFenêtre > Extensions > SilenceProCut" +
                 (enabled ? "" : "\n\nAttention : sans le mode développeur Adobe, le panneau n'apparaîtra pas."));
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Échec : " + ex.Message + "\n\nFermez Premiere Pro puis relancez l'installateur.",
                            Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    // --- extraction ----------------------------------------------------------

    private static void Extract(string target)
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        foreach (string name in asm.GetManifestResourceNames())
        {
            // The resource name becomes a relative path; for example, "client/index.html" becomes
            // target\client\index.html.
            string path = Path.Combine(target, name.Replace('/', Path.DirectorySeparatorChar));
            // This also creates target itself on a first install.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Stream raw = asm.GetManifestResourceStream(name))
            using (GZipStream gz = new GZipStream(raw, CompressionMode.Decompress))
            using (FileStream file = File.Create(path))
            {
                gz.CopyTo(file);
            }
        }
    }

    // --- mode développeur ----------------------------------------------------
    // Sans signature, Premiere refuse le panneau tant qu'on n'a pas activé
    // PlayerDebugMode. Adobe garde ce réglage par version de CSXS.

    private static bool EnableUnsignedExtensions()
    {
        int[] versions = { 9, 10, 11, 12, 13 };
        bool needed = false;

        // If any version's key is missing or its value is not the string "1", needed becomes true.
        foreach (int v in versions)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Adobe\CSXS." + v))
                if (key == null || Convert.ToString(key.GetValue("PlayerDebugMode")) != "1") needed = true;
        }

        // When all five versions are already enabled, the user is not asked.
        if (!needed) return true;

        if (Ask("Ce panneau n'est pas signé. Pour l'afficher, il faut activer le mode développeur Adobe.\n\n" +
                "Ce réglage autorise Premiere à charger TOUTE extension non signée de votre compte.\n\nL'activer ?",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return false;

        foreach (int v in versions)
        {
            // CreateSubKey opens or creates each key, and the value is written for all five
            // versions, including those already set.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS." + v))
                key.SetValue("PlayerDebugMode", "1", RegistryValueKind.String);
        }
        return true;
    }

    private static DialogResult Ask(string text, MessageBoxButtons buttons)
    { return MessageBox.Show(text, Title, buttons, MessageBoxIcon.Question); }

    private static void Info(string text)
    { MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information); }
}
