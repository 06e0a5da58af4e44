/*
 * Checks a bundled setup program and its configuration files against fixed SHA-256 hashes, then
 * either reports the result as an exit code (with --verify) or shows a small dialog for choosing
 * an install language or a removal. Verify runs at startup and again inside Launch just before
 * setup.exe is started, so files changed while the dialog is open are caught too. Each button
 * hands a configuration file name to Launch, which accepts only names that are keys of
 * ConfigurationHashes and starts setup.exe elevated with /configure and that file's full path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

internal static class OfficeStart
{
    /// <summary>
    /// Expected SHA-256 of Setup\setup.exe as 64 hex digits; VerifyFile compares it without regard
    /// to case.
    /// </summary>
    private const string SetupHash =
        "0FABD6C52CE4B8E0B9A4859E6954C90A668ADB840885ADA61BB3F256489293FB";

    /// <summary>
    /// Maps each configuration file name in the Setup folder to its expected SHA-256. The keys also
    /// serve as the allow-list in Launch, so a file name the buttons can pass (including the
    /// removal file) must be listed here. Keys are matched ignoring case.
    /// </summary>
    private static readonly Dictionary<string, string>
        ConfigurationHashes = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
    {
        {
            "configuration-deutsch.xml",
            "95E90816D1360756BFA51EBE13F9E716" +
            "54543B1F784E6E9B1C8DBCAA2A06F476"
        },
        {
            "configuration-ellinika.xml",
            "7D6F52A4666E3ADFBEC6FEFED2297397" +
            "586D07D55ED8880E18A04DD06776946D"
        },
        {
            "configuration-english.xml",
            "15C4C49F3F8B7A9C7C51FB98CFC063F0" +
            "1E8E9060F91C82692AE68FE130725C4F"
        },
        {
            "configuration-espanol.xml",
            "B60EE2473D0A36DA4A91664CEC1F47C9" +
            "F8F332A147E1DB90D112AFF44D56F950"
        },
        {
            "configuration-italiano.xml",
            "7C8FB77BCAEA35E75FF052928ABB6048" +
            "701A16A0B4AE05DA33F9C4F2FB1651BD"
        },
        {
            "configuration.xml",
            "F2832909BC217697F3EFA51809B21AAE" +
            "F90505408D7CA12F490BB433BBBE92B3"
        },
        {
            "entfernen.xml",
            "DE7619C914B74325FA1179316F0F02AF" +
            "C3B5EFCDF567B5E56A117F09E1F584EB"
        }
    };

    [STAThread]
    private static int Main(string[] args)
    {
        string directory =
            AppDomain.CurrentDomain.BaseDirectory;
        string setupDirectory =
            Path.Combine(
                directory,
                "Setup"
            );
        string setup =
            Path.Combine(
                setupDirectory,
                "setup.exe"
            );

        // Headless mode: exactly one argument equal to "--verify" gives exit code 0 when every
        // file matches and 1 on any failure, with no message shown.
        if (args.Length == 1 &&
            args[0] == "--verify")
        {
            try
            {
                Verify(
                    setupDirectory,
                    setup
                );

                return 0;
            }
            catch
            {
                return 1;
            }
        }

        // Any other argument list, including "--verify" plus extra arguments, exits with 2 before
        // any window is created.
        if (args.Length != 0)
        {
            return 2;
        }

        Application.EnableVisualStyles();

        Application
            .SetCompatibleTextRenderingDefault(
                false
            );

        // German text is used only when the UI culture's language is "de"; every other culture
        // gets English. The messages thrown by VerifyFile and Launch are German in every case.
        bool german =
            CultureInfo.CurrentUICulture
                .TwoLetterISOLanguageName == "de";

        // A missing or changed file stops the program with exit code 1 before the dialog is built,
        // and the thrown message is shown as-is.
        try
        {
            Verify(
                setupDirectory,
                setup
            );
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Office 2024",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );

            return 1;
        }

        // The using blocks dispose the form and the combo box; labels and buttons added to
        // window.Controls are disposed with the form.
        using (Form window = new Form())
        using (ComboBox languages =
               new ComboBox())
        {
            window.Text =
                "Office LTSC Professional Plus 2024";

            window.ClientSize =
                new Size(
                    490,
                    205
                );

            window.FormBorderStyle =
                FormBorderStyle.FixedDialog;

            window.MaximizeBox = false;
            window.MinimizeBox = false;

            window.StartPosition =
                FormStartPosition.CenterScreen;

            window.Font =
                new Font(
                    "Segoe UI",
                    9F
                );

            Label text = new Label();

            text.Text = german
                ? "In welcher Sprache soll Office installiert werden?"
                : "Which language should Office use?";

            text.SetBounds(
                20,
                20,
                450,
                25
            );

            window.Controls.Add(text);

            // DropDownList stops free text, so SelectedItem is always one of the LanguageChoice
            // items added below.
            languages.DropDownStyle =
                ComboBoxStyle.DropDownList;

            languages.SetBounds(
                20,
                50,
                450,
                30
            );

            // Each item pairs a shown caption with a key of ConfigurationHashes; the combo box
            // shows the caption through LanguageChoice.ToString.
            languages.Items.Add(
                new LanguageChoice(
                    german
                        ? "Sprache wie Windows"
                        : "Same language as Windows",
                    "configuration.xml"
                )
            );

            languages.Items.Add(
                new LanguageChoice(
                    "Deutsch",
                    "configuration-deutsch.xml"
                )
            );

            languages.Items.Add(
                new LanguageChoice(
                    "English",
                    "configuration-english.xml"
                )
            );

            languages.Items.Add(
                new LanguageChoice(
                    "Italiano",
                    "configuration-italiano.xml"
                )
            );

            languages.Items.Add(
                new LanguageChoice(
                    "Español",
                    "configuration-espanol.xml"
                )
            );

            languages.Items.Add(
                new LanguageChoice(
                    "Ελληνικά",
                    "configuration-ellinika.xml"
                )
            );

            // Selecting the first entry up front means SelectedItem is never null when the install
            // handler casts it.
            languages.SelectedIndex = 0;

            window.Controls.Add(languages);

            Label hint = new Label();

            hint.Text = german
                ? "Office wird direkt von Microsoft heruntergeladen. Eine Internetverbindung ist erforderlich."
                : "Office downloads directly from Microsoft. An internet connection is required.";

            hint.SetBounds(
                20,
                92,
                450,
                34
            );

            window.Controls.Add(hint);

            Button install = new Button();

            install.Text = german
                ? "Installieren"
                : "Install";

            install.SetBounds(
                20,
                148,
                125,
                34
            );

            // The window closes only when Launch reports the process was started; after a refused
            // elevation or an error it stays open so the user can try again.
            install.Click += delegate
            {
                LanguageChoice selected =
                    (LanguageChoice)languages.SelectedItem;

                if (Launch(
                        setupDirectory,
                        setup,
                        selected.Configuration
                    ))
                {
                    window.Close();
                }
            };

            window.Controls.Add(install);

            // Enter triggers Install and Esc triggers Cancel.
            window.AcceptButton = install;

            Button remove = new Button();

            remove.Text = german
                ? "Vorhandenes Office entfernen"
                : "Remove existing Office";

            remove.SetBounds(
                155,
                148,
                215,
                34
            );

            remove.Click += delegate
            {
                string message = german
                    ? "Alle vorhandenen Office-Programme werden entfernt, auch ein aktives Microsoft-365-Abonnement. Ihre Dokumente bleiben erhalten. Fortfahren?"
                    : "This removes all existing Office applications, including an active Microsoft 365 subscription. Your documents remain. Continue?";

                // Removal goes ahead only after the user confirms with Yes; No just returns to the
                // dialog.
                if (MessageBox.Show(
                        window,
                        message,
                        window.Text,
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning
                    ) == DialogResult.Yes)
                {
                    if (Launch(
                            setupDirectory,
                            setup,
                            "entfernen.xml"
                        ))
                    {
                        window.Close();
                    }
                }
            };

            window.Controls.Add(remove);

            Button cancel = new Button();

            cancel.Text = german
                ? "Abbrechen"
                : "Cancel";

            cancel.SetBounds(
                380,
                148,
                90,
                34
            );

            cancel.Click += delegate
            {
                window.Close();
            };

            window.Controls.Add(cancel);

            window.CancelButton = cancel;

            Application.Run(window);
        }

        return 0;
    }

    /// <summary>
    /// Checks setup.exe first and then every configuration file, stopping at the first
    /// InvalidOperationException from VerifyFile. Launch calls it too, so the files are checked
    /// again on every button click.
    /// </summary>
    private static void Verify(
        string setupDirectory,
        string setup
    )
    {
        VerifyFile(
            setup,
            SetupHash
        );

        foreach (KeyValuePair<string, string> file in
                 ConfigurationHashes)
        {
            VerifyFile(
                Path.Combine(
                    setupDirectory,
                    file.Key
                ),
                file.Value
            );
        }
    }

    /// <summary>
    /// Throws when the file is missing or when its SHA-256 differs from expectedHash; the exception
    /// text names only the file, not its folder.
    /// </summary>
    private static void VerifyFile(
        string path,
        string expectedHash
    )
    {
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                "Installationsdatei fehlt: " +
                Path.GetFileName(path)
            );
        }

        using (FileStream stream =
               File.OpenRead(path))
        using (SHA256 sha =
               SHA256.Create())
        {
            // BitConverter gives uppercase bytes separated by dashes, e.g. bytes 0x0F, 0xAB become
            // "0F-AB", and removing the dashes gives "0FAB", the same form as the stored hashes,
            // so a SHA-256 comes out as 64 characters.
            string hash =
                BitConverter
                    .ToString(
                        sha.ComputeHash(stream)
                    )
                    .Replace("-", "");

            if (!hash.Equals(
                    expectedHash,
                    StringComparison.OrdinalIgnoreCase
                ))
            {
                throw new InvalidOperationException(
                    "Installationsdatei wurde verändert: " +
                    Path.GetFileName(path)
                );
            }
        }
    }

    /// <summary>
    /// Returns true only when the setup process was started; it does not wait for setup to finish.
    /// Every failure is handled here and yields false, so the click handlers need no try blocks.
    /// </summary>
    private static bool Launch(
        string setupDirectory,
        string setup,
        string configurationName
    )
    {
        try
        {
            Verify(
                setupDirectory,
                setup
            );

            // Only names listed in ConfigurationHashes are accepted, which also keeps the
            // /configure argument within the checked files.
            if (!ConfigurationHashes
                .ContainsKey(configurationName))
            {
                throw new InvalidOperationException(
                    "Unbekannte Konfiguration."
                );
            }

            ProcessStartInfo info =
                new ProcessStartInfo();

            info.FileName = setup;
            // The path is quoted so spaces survive, e.g. a base folder C:\My Files\ gives
            // /configure "C:\My Files\Setup\configuration.xml".
            info.Arguments =
                "/configure \"" +
                Path.Combine(
                    setupDirectory,
                    configurationName
                ) + "\"";
            info.WorkingDirectory =
                setupDirectory;
            // The "runas" verb asks Windows for elevation; it works only with UseShellExecute set
            // to true.
            info.Verb = "runas";
            info.UseShellExecute = true;

            Process.Start(info);

            return true;
        }
        catch (Win32Exception ex)
        {
            // Win32 error 1223 (ERROR_CANCELLED) is raised when the user declines the elevation
            // prompt, so it returns false silently instead of showing an error.
            if (ex.NativeErrorCode == 1223)
            {
                return false;
            }

            MessageBox.Show(
                ex.Message,
                "Office 2024",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Office 2024",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }

        return false;
    }

    /// <summary>
    /// Combo box item that holds the caption shown to the user and the configuration file name
    /// passed to Launch.
    /// </summary>
    private sealed class LanguageChoice
    {
        internal readonly string Caption;
        internal readonly string Configuration;

        internal LanguageChoice(
            string caption,
            string configuration
        )
        {
            Caption = caption;
            Configuration = configuration;
        }

        /// <summary>
        /// The combo box uses ToString to show each item, so this returns the caption rather than
        /// the type name.
        /// </summary>
        public override string ToString()
        {
            return Caption;
        }
    }
}
