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
    private const string SetupHash =
        "50FACF295F357D8230B4D50678536148E32F34B4AC33387269D5A72C93FF810A";

    private static readonly Dictionary<string, string>
        ConfigurationHashes = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase)
    {
        {
            "configuration-deutsch.xml",
            "984D65B69A4E712EE0897A2EA35EDFFF" +
            "41D716B7C877CE528AE0A93EB24C6407"
        },
        {
            "configuration-ellinika.xml",
            "9E0EE76D1366DDA94A79E7CC8CB13F69" +
            "DA2D4B28EC248F1829A49DE197AFCEFC"
        },
        {
            "configuration-english.xml",
            "020173135D9C1A1B1A4FD14EA5605B28" +
            "0DBC7802F6022BE8B4C1E4B58AD2607E"
        },
        {
            "configuration-espanol.xml",
            "325E463E1B3C4922089AB02992AF0503" +
            "DB757549940F97CEA75AAEE3B8F4833F"
        },
        {
            "configuration-italiano.xml",
            "FA70132C5C431C7491006DB07B189F4C" +
            "B988560D7881A41E3B3450D820F26789"
        },
        {
            "configuration.xml",
            "35FABE6A19BC9F06C747AF6418B89CE6" +
            "46DA36A038D63A3AA424D6696C5091C5"
        },
        {
            "entfernen.xml",
            "422E0F53936E031F3F58CF7C83C260CC" +
            "1085C7FE3FE0AF5FABA345FDCFEBBDE5"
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

        if (args.Length != 0)
        {
            return 2;
        }

        Application.EnableVisualStyles();

        Application
            .SetCompatibleTextRenderingDefault(
                false
            );

        bool german =
            CultureInfo.CurrentUICulture
                .TwoLetterISOLanguageName == "de";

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

            languages.DropDownStyle =
                ComboBoxStyle.DropDownList;

            languages.SetBounds(
                20,
                50,
                450,
                30
            );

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
            info.Arguments =
                "/configure \"" +
                Path.Combine(
                    setupDirectory,
                    configurationName
                ) + "\"";
            info.WorkingDirectory =
                setupDirectory;
            info.Verb = "runas";
            info.UseShellExecute = true;

            Process.Start(info);

            return true;
        }
        catch (Win32Exception ex)
        {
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

        public override string ToString()
        {
            return Caption;
        }
    }
}
