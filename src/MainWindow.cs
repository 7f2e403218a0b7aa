/*
 * Collects an Outlook profile, e-mail address, password and protocol, checks the login against the
 * chosen server preset, then runs Outlook's account setup on a separate STA thread and starts
 * Outlook with that profile. Server presets come from ServerCatalog. The settings tab can add,
 * edit and delete them only when the process was started with --admin-settings and IsAdministrator
 * returns true; ElevateButton relaunches the executable elevated with that flag and reloads the
 * catalog once it exits. A shared busy flag, set through SetBusy, blocks re-entry and disables
 * inputs during async work, and ShowStatus writes all progress and error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DalveTor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to null when loading fails, so the settings handlers check it before use.
        /// </summary>
        private ServerCatalog catalog;
        private readonly bool editMode;
        /// <summary>
        /// busy blocks a second click while a check or setup is running; initialized keeps the tab
        /// handler idle until the constructor has filled the controls.
        /// </summary>
        private bool busy, initialized;

        public MainWindow()
        {
            InitializeComponent();
            VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            Loaded += (sender, args) => WindowState = WindowState.Maximized;
            // Both the flag and the administrator check must hold; with only one of them the
            // settings stay read-only.
            editMode = Environment.GetCommandLineArgs().Any(a => a == "--admin-settings") && ServerCatalog.IsAdministrator();
            ElevateButton.Visibility = editMode ? Visibility.Collapsed : Visibility.Visible;
            EditorPanel.IsEnabled = editMode;
            NewPresetButton.IsEnabled = editMode;
            DeletePresetButton.IsEnabled = editMode;
            // Profiles are loaded before the catalog; setting PresetBox's selection in
            // ReloadCatalog fires PresetBox_SelectionChanged, which sets ProtocolBox from the
            // preset.
            LoadProfiles();
            ReloadCatalog();
            initialized = true;
            if (editMode) MainTabs.SelectedItem = SettingsTab;
        }

        private void LoadProfiles()
        {
            ProfileBox.Items.Clear();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook\Profiles"))
                if (key != null) foreach (string name in key.GetSubKeyNames()) ProfileBox.Items.Add(name);
            string defaultProfile = null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\16.0\Outlook"))
                if (key != null) defaultProfile = key.GetValue("DefaultProfile") as string;
            // IndexOf returns -1 when the default is null or not in the list, and Math.Max turns
            // that into 0, so the first profile is chosen.
            if (ProfileBox.Items.Count > 0) ProfileBox.SelectedIndex = Math.Max(0, ProfileBox.Items.IndexOf(defaultProfile));
            else ShowStatus(0, "Kein Outlook-Profil gefunden", "Klassisches Outlook zunächst einmal starten und ein Profil erstellen.", false);
        }

        private void ReloadCatalog()
        {
            try
            {
                catalog = ServerCatalog.Load();
                // Read before ItemsSource is reset, because resetting clears the selection.
                string activeId = (PresetBox.SelectedItem as ServerPreset)?.Id;
                PresetBox.ItemsSource = null;
                PresetBox.ItemsSource = catalog.Servers;
                // Falls back to the first preset; if the list is empty, First throws and the catch
                // leaves the catalog null.
                PresetBox.SelectedItem = catalog.Servers.FirstOrDefault(s => s.Id == activeId) ?? catalog.Servers.First();
                PresetList.ItemsSource = null;
                PresetList.ItemsSource = catalog.Servers;
                PresetList.SelectedItem = PresetBox.SelectedItem;
                SettingsMessage.Text = editMode ? "Gemeinsame Serverkonfiguration bearbeiten." : "Gemeinsame Serverkonfiguration ist schreibgeschützt.";
            }
            catch (Exception ex)
            {
                catalog = null;
                PresetBox.ItemsSource = null;
                PresetList.ItemsSource = null;
                SettingsMessage.Text = "Konfiguration konnte nicht geladen werden: " + ex.Message;
                ShowStatus(0, "Mailserver-Konfiguration nicht verfügbar", ex.Message, true);
            }
        }

        /// <summary>
        /// Returns the string Content of the selected ComboBoxItem, or null when nothing is
        /// selected or the content is not a string.
        /// </summary>
        private static string SelectedText(ComboBox box) { ComboBoxItem item = box.SelectedItem as ComboBoxItem; return item == null ? null : item.Content as string; }

        private void PresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ServerPreset server = PresetBox.SelectedItem as ServerPreset;
            // Index 1 means POP3 and index 0 anything else; TryInput reads the item text back, so
            // item order must match.
            if (server != null) ProtocolBox.SelectedIndex = server.DefaultProtocol == "POP3" ? 1 : 0;
        }

        private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ServerPreset server = PresetList.SelectedItem as ServerPreset;
            if (server == null) return;
            PresetName.Text = server.Name;
            DefaultProtocol.SelectedIndex = server.DefaultProtocol == "POP3" ? 1 : 0;
            ImapHost.Text = server.ImapHost; ImapPort.Text = server.ImapPort.ToString();
            PopHost.Text = server.PopHost; PopPort.Text = server.PopPort.ToString();
            SmtpHost.Text = server.SmtpHost; SmtpPort.Text = server.SmtpPort.ToString();
            SmtpSecurity.SelectedIndex = server.SmtpSecurity == "SSL/TLS" ? 1 : 0;
        }

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // e.Source is compared because SelectionChanged from combo boxes and lists inside the
            // tabs bubbles up to this handler.
            if (!initialized || e.Source != MainTabs) return;
            // Profiles are reread each time the setup tab is opened, except while work is running.
            if (MainTabs.SelectedItem == SetupTab && !busy) LoadProfiles();
        }

        /// <summary>
        /// Checks server, profile, address and password in that order; the first failure shows a
        /// step-0 error and returns false, though the out values are filled anyway.
        /// </summary>
        private bool TryInput(out ServerPreset server, out string address, out string secret, out bool imap)
        {
            server = PresetBox.SelectedItem as ServerPreset; address = EmailBox.Text.Trim(); secret = PasswordInput.Password;
            // Any selection other than "POP3", including none, counts as IMAP.
            imap = SelectedText(ProtocolBox) != "POP3";
            if (server == null) { ShowStatus(0, "Mailserver fehlt", "Bitte einen Mailserver auswählen.", true); return false; }
            if (ProfileBox.SelectedItem == null) { ShowStatus(0, "Outlook-Profil fehlt", "Bitte ein vorhandenes klassisches Outlook-Profil auswählen.", true); return false; }
            try { if (new MailAddress(address).Address != address) throw new FormatException(); }
            catch { ShowStatus(0, "Ungültige E-Mail-Adresse", "Bitte die vollständige E-Mail-Adresse eingeben.", true); return false; }
            if (secret.Length == 0) { ShowStatus(0, "Kennwort fehlt", "Bitte das Mail-Kennwort eingeben.", true); return false; }
            return true;
        }

        private void SetBusy(bool value)
        {
            // Settings and info tabs are disabled as well, keeping the user on the setup tab until
            // the operation ends.
            busy = value; SetupInputs.IsEnabled = !value; SettingsTab.IsEnabled = !value; InfoTab.IsEnabled = !value;
            SetupProgress.IsIndeterminate = value;
        }

        private void ShowStatus(int step, string title, string detail, bool error)
        {
            StatusTitle.Text = title;
            // The error color wins; the step-5 color is used only for non-errors, and every other
            // status gets the third color.
            StatusTitle.Foreground = new System.Windows.Media.SolidColorBrush(error ? System.Windows.Media.Color.FromRgb(248, 113, 113) : step == 5 ? System.Windows.Media.Color.FromRgb(52, 211, 153) : System.Windows.Media.Color.FromRgb(250, 250, 250));
            StatusDetail.Text = detail;
            // The step counter is always shown out of 5, and the progress bar value equals the
            // step.
            StepText.Text = "Schritt " + step + " von 5";
            SetupProgress.Value = step;
            TechnicalDetails.Visibility = error ? Visibility.Visible : Visibility.Collapsed;
            TechnicalText.Text = error ? detail : "";
        }

        private async void CheckButton_Click(object sender, RoutedEventArgs e)
        {
            ServerPreset server; string address, secret; bool imap;
            if (busy || !TryInput(out server, out address, out secret, out imap)) return;
            SetBusy(true);
            ShowStatus(1, "Verbindung wird geprüft", "Prüfe verschlüsselte Anmeldung bei Posteingang und SMTP. Es wird keine Testmail gesendet.", false);
            try
            {
                // The probe runs on a pool thread so the window stays responsive, and it is given
                // server.Clone() instead of the bound preset.
                await Task.Run(() => MailProbe.CheckBoth(server.Clone(), address, secret, imap));
                ShowStatus(1, "Verbindung erfolgreich", "Posteingang und SMTP akzeptieren die Anmeldung. Du kannst die Einrichtung starten.", false);
            }
            catch (Exception ex) { ShowStatus(1, "Verbindung fehlgeschlagen", FriendlyError(ex), true); }
            finally { SetBusy(false); }
        }

        private async void ConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            ServerPreset selectedServer; string address, secret; bool imap;
            if (busy || !TryInput(out selectedServer, out address, out secret, out imap)) return;
            // Setup is refused while any OUTLOOK process exists.
            if (Process.GetProcessesByName("OUTLOOK").Length > 0) { ShowStatus(0, "Outlook ist geöffnet", "Bitte Entwürfe speichern und das klassische Outlook vollständig schließen. Danach erneut starten.", true); return; }
            // Called here only to surface its exception before the busy state is entered.
            try { OfficeLocator.FindMailApplet(); } catch (Exception ex) { ShowStatus(0, "Outlook nicht bereit", FriendlyError(ex), true); return; }
            SetBusy(true); SuccessActions.Visibility = Visibility.Collapsed; TechnicalDetails.Visibility = Visibility.Collapsed;
            // Profile and preset are captured before the first await, so later changes to the
            // controls do not affect this run.
            string profile = ProfileBox.SelectedItem.ToString();
            ServerPreset selected = selectedServer.Clone();
            try
            {
                ShowStatus(1, "Verbindung prüfen", "Anmeldung bei Posteingang und SMTP wird geprüft.", false);
                await Task.Run(() => MailProbe.CheckBoth(selected, address, secret, imap));
                ShowStatus(2, "Profil öffnen", "Die Outlook-Profilverwaltung wird geöffnet. Bitte die sichtbaren Dialoge nicht selbst bedienen.", false);
                TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
                // The wizard runs on a dedicated thread that is set to STA before Start; the
                // TaskCompletionSource carries its result or exception back to the awaiting UI
                // thread, and progress messages reach ReportAutomation through
                // Dispatcher.BeginInvoke.
                System.Threading.Thread worker = new System.Threading.Thread(() => {
                    try { NativeOutlookWizard.Run(selected, profile, address, secret, imap, message => Dispatcher.BeginInvoke(new Action(() => ReportAutomation(message)))); completion.TrySetResult(true); }
                    catch (Exception ex) { completion.TrySetException(ex); }
                });
                // As a background thread it does not keep the process alive after the window
                // closes.
                worker.SetApartmentState(System.Threading.ApartmentState.STA); worker.IsBackground = true; worker.Start();
                // A wizard exception is rethrown here and reported with the step the progress bar
                // shows at that moment.
                await completion.Task;
                // The password is cleared only on success, so after a failure it remains for a
                // retry; IsIndeterminate is turned off so the bar shows the final value.
                PasswordInput.Clear(); ShowStatus(5, "Konto eingerichtet", "Das Konto ist im Outlook-Profil vorhanden. Outlook wird gestartet.", false); SetupProgress.IsIndeterminate = false;
                // Quotes are removed from the profile name so it cannot break out of the quoted
                // /profile argument.
                Process.Start(new ProcessStartInfo(OfficeLocator.FindOutlook(), "/profile \"" + profile.Replace("\"", "") + "\"") { UseShellExecute = true });
                ShowStatus(5, "Konto eingerichtet", "Outlook wurde mit dem ausgewählten Profil gestartet.", false); SuccessActions.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { ShowStatus((int)SetupProgress.Value, "Einrichtung angehalten", FriendlyError(ex) + " Bitte den sichtbaren Outlook-Dialog prüfen; die Automatik wiederholt keine Eingaben blind.", true); }
            finally { SetBusy(false); }
        }

        private void ReportAutomation(string message)
        {
            // The first match wins in this order: "Profil" gives 2, "Test" or "übernimmt" gives 4,
            // "Schließe" or "bestätigt" gives 5, and anything else 3; a message with both "Profil"
            // and "Test" therefore gives 2.
            int step = message.Contains("Profil") ? 2 : (message.Contains("Test") || message.Contains("übernimmt") ? 4 : (message.Contains("Schließe") || message.Contains("bestätigt") ? 5 : 3));
            // Entry 0 is empty so the step number can index the titles directly.
            ShowStatus(step, new[]{"", "Verbindung prüfen", "Profil öffnen", "Konto konfigurieren", "Outlook-Test", "Abschließen"}[step], message, false);
        }

        private static string FriendlyError(Exception ex)
        {
            // GetBaseException unwraps inner exceptions, so a TLS failure wrapped by a task or
            // thread is still recognized.
            Exception root = ex.GetBaseException();
            if (root is AuthenticationException) return "Die TLS-Verbindung konnte nicht hergestellt werden. Servername, Port und Zertifikat prüfen. " + root.Message;
            if (root is UnauthorizedAccessException) return "Zugriff verweigert. " + root.Message;
            if (root is IOException) return root.Message;
            // Only this fallback is cut to 300 characters; IOException messages are returned
            // whole.
            return root.Message.Length > 300 ? root.Message.Substring(0, 300) : root.Message;
        }

        private async void ElevateButton_Click(object sender, RoutedEventArgs e)
        {
            // A Win32Exception with native code 1223 is shown as a cancelled prompt; every other
            // failure goes through FriendlyError.
            try
            {
                // With UseShellExecute, the runas verb starts the same executable with the admin
                // flag through the elevation prompt.
                ProcessStartInfo startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--admin-settings") { UseShellExecute = true, Verb = "runas" };
                // Process.Start may return null; otherwise the wait runs on a pool thread, and the
                // catalog is reloaded afterwards to show what the elevated instance saved.
                using (Process helper = Process.Start(startInfo)) if (helper != null) await Task.Run(() => helper.WaitForExit());
                ReloadCatalog();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { SettingsMessage.Text = "Administratorabfrage abgebrochen."; }
            catch (Exception ex) { SettingsMessage.Text = "Administratoransicht konnte nicht geöffnet werden: " + FriendlyError(ex); }
        }

        private void NewPresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (!editMode || catalog == null) return;
            // Copies the values of the first default server, with a new Id and a placeholder name;
            // it exists only in memory until it is saved.
            ServerPreset preset = ServerCatalog.Default().Servers[0].Clone(); preset.Id = Guid.NewGuid().ToString("N"); preset.Name = "Neuer Mailserver";
            catalog.Servers.Add(preset); PresetList.Items.Refresh(); PresetList.SelectedItem = preset; PresetName.Focus(); PresetName.SelectAll();
            SettingsMessage.Text = "Neuen Mailserver bearbeiten und speichern.";
        }

        private void DeletePresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(editMode && catalog != null && PresetList.SelectedItem is ServerPreset selected)) return;
            // At least one preset must remain, which ReloadCatalog's First also requires.
            if (catalog.Servers.Count == 1) { SettingsMessage.Text = "Mindestens ein Mailserver muss erhalten bleiben."; return; }
            if (MessageBox.Show(this, "Mailserver '" + selected.Name + "' aus der gemeinsamen Liste entfernen?", "Mailserver löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Builds a new catalog without the selected object, compared by reference, saves it
            // and reloads from storage; if Save throws, the catalog in memory is untouched.
            try { new ServerCatalog { SchemaVersion = catalog.SchemaVersion, Servers = catalog.Servers.Where(server => !ReferenceEquals(server, selected)).ToList() }.Save(); ReloadCatalog(); SettingsMessage.Text = "Mailserver entfernt."; }
            catch (Exception ex) { SettingsMessage.Text = FriendlyError(ex); }
        }

        private void SavePresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(editMode && catalog != null && PresetList.SelectedItem is ServerPreset selected)) return;
            // Edits go onto a clone, so the listed preset changes only after a successful save.
            ServerPreset candidate = selected.Clone();
            candidate.Name = PresetName.Text.Trim(); candidate.DefaultProtocol = SelectedText(DefaultProtocol);
            candidate.ImapHost = ImapHost.Text.Trim(); candidate.PopHost = PopHost.Text.Trim(); candidate.SmtpHost = SmtpHost.Text.Trim();
            candidate.SmtpSecurity = SelectedText(SmtpSecurity);
            int imap, pop, smtp;
            // A port that does not parse stops the save before anything is changed.
            if (!int.TryParse(ImapPort.Text, out imap) || !int.TryParse(PopPort.Text, out pop) || !int.TryParse(SmtpPort.Text, out smtp)) { SettingsMessage.Text = "Bitte gültige ganze Portnummern eingeben."; return; }
            candidate.ImapPort = imap; candidate.PopPort = pop; candidate.SmtpPort = smtp;
            try
            {
                // If the selected object is no longer in the list, IndexOf returns -1 and the save
                // is refused with an error.
                candidate.Validate(); int existingIndex = catalog.Servers.IndexOf(selected);
                if (existingIndex < 0) throw new InvalidOperationException("Mailserver wurde zwischenzeitlich geändert. Bitte die Liste neu laden.");
                // A copy of the list is changed, so a failed Save leaves the loaded catalog as it
                // was.
                ServerCatalog next = new ServerCatalog { SchemaVersion = catalog.SchemaVersion, Servers = new List<ServerPreset>(catalog.Servers) };
                // Reloading replaces the preset objects, so the saved entry is selected again by
                // its Id rather than by reference.
                next.Servers[existingIndex] = candidate; next.Save(); ReloadCatalog(); PresetList.SelectedItem = catalog.Servers.First(s => s.Id == candidate.Id);
                SettingsMessage.Text = "Gespeichert. Alle Benutzer dieses PCs sehen den Mailserver.";
            }
            catch (Exception ex) { SettingsMessage.Text = FriendlyError(ex); }
        }

        /// <summary>
        /// Clears only address and password; profile, server and protocol stay as they are for the
        /// next account.
        /// </summary>
        private void AnotherAccount_Click(object sender, RoutedEventArgs e) { EmailBox.Clear(); PasswordInput.Clear(); SuccessActions.Visibility = Visibility.Collapsed; ShowStatus(0, "Bereit", "Wähle ein Outlook-Profil und gib die Kontodaten ein.", false); EmailBox.Focus(); }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OpenDownloadPage_Click(object sender, RoutedEventArgs e)
        {
            // Opened through the shell, so the system's default handler shows the page.
            Process.Start(new ProcessStartInfo("https://downloads.example/outlook-setup-wizard/") { UseShellExecute = true });
        }
    }
}
