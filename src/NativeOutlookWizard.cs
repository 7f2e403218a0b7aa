using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using Microsoft.Win32;

namespace DalveTor
{
    internal static class NativeOutlookWizard
    {
        private const uint BmClick = 0x00F5;
        private const uint MouseLeftDown = 0x0002;
        private const uint MouseLeftUp = 0x0004;
        private const uint CbFindStringExact = 0x0158;
        private const uint CbSetCurSel = 0x014E;
        private const uint CbGetCurSel = 0x0147;
        private const uint WmCommand = 0x0111;
        private const uint WmClose = 0x0010;
        private const int CbnSelChange = 1;

        [DllImport("user32.dll", SetLastError = true)] private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr window);
        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] private static extern void mouse_event(uint flags, uint x, uint y, uint data, UIntPtr extraInfo);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, string lParam);
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr window);
        [DllImport("user32.dll")] private static extern int GetDlgCtrlID(IntPtr window);

        public static void Run(ServerPreset server, string profile, string email, string password, bool useImap, Action<string> report)
        {
            string control = OfficeLocator.FindMailApplet();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Outlook\Setup"))
            {
                // Written before the applet is started, so the value is in place when Outlook's
                // dialogs open.
                key.SetValue("DisableOffice365SimplifiedAccountCreation", 1, RegistryValueKind.DWord);
            }

            // The Mail applet is opened through rundll32 with the path quoted, so a path
            // containing spaces stays one argument.
            ProcessStartInfo ps = new ProcessStartInfo("rundll32.exe", "shell32.dll,Control_RunDLL \"" + control + "\"");
            ps.UseShellExecute = true;
            using (Process process = Process.Start(ps))
            {
                if (process == null) throw new IOException("Mail-Setup konnte nicht gestartet werden.");
                AutomationElement setup = WaitWindow(new[] { "Mail-Setup - Outlook", "Mail Setup - Outlook" }, 12000);
                if (setup == null) throw new IOException("Mail-Setup-Fenster wurde nicht gefunden.");
                Click(setup, "Profile anzeigen...", "Show Profiles...");

                report("Wähle Outlook-Profil " + profile + " …");
                AutomationElement profileWindow = WaitWindow(new[] { "E-Mail", "Mail" }, 10000);
                if (profileWindow == null) throw new IOException("Die Profilverwaltung wurde nicht geöffnet.");
                // The profile list and the type field further down are found by automation ID
                // rather than by name. Each waits up to 8 seconds and throws if the ID matches
                // more than one control.
                SelectListItem(FindById(profileWindow, ControlType.List, "603"), profile);
                Click(profileWindow, "Eigenschaften", "Properties");

                AutomationElement properties = WaitChildWindow(profileWindow, new[] { "Mail-Setup - Outlook", "Mail Setup - Outlook" }, 10000);
                if (properties == null) throw new IOException("Die Profileigenschaften wurden nicht geöffnet.");
                Click(properties, "E-Mail-Konten...", "Email Accounts...");

                AutomationElement accounts = WaitChildWindow(profileWindow, new[] { "Kontoeinstellungen", "Account Settings" }, 10000);
                if (accounts == null) throw new IOException("Kontoeinstellungen wurden nicht geöffnet.");
                // Any list entry whose name equals the address, ignoring case, counts as an
                // existing account and switches to the edit path.
                if (accounts.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataItem)).Cast<AutomationElement>().Any(e => string.Equals(e.Current.Name, email, StringComparison.OrdinalIgnoreCase)))
                {
                    report("Konto vorhanden – prüfe und aktualisiere die Einstellungen …");
                    AutomationElement account = Find(accounts, ControlType.DataItem, email);
                    ((SelectionItemPattern)account.GetCurrentPattern(SelectionItemPattern.Pattern)).Select();
                    Click(accounts, "Ändern...", "Change...");
                    AutomationElement changeWindow = WaitChildWindow(profileWindow, new[] { "Konto ändern", "Change Account" }, 10000);
                    if (changeWindow == null) throw new IOException("Die Einstellungen des bestehenden Kontos wurden nicht geöffnet.");
                    string existing = GetValue(FindById(changeWindow, ControlType.ComboBox, "376"));
                    string requested = useImap ? "IMAP" : "POP3";
                    // A protocol mismatch throws before any field of the existing account is
                    // written.
                    if (!string.Equals(existing, requested, StringComparison.OrdinalIgnoreCase)) throw new IOException("Dieses Konto ist bereits als " + existing + " angelegt. Ein Wechsel zu " + requested + " erfordert ein separates Konto; es wurde nichts geändert.");
                    FillDetails(profileWindow, changeWindow, server, email, password, useImap, report);
                }
                else
                {
                    report("Neues " + (useImap ? "IMAP" : "POP3") + "-Konto anlegen …");
                    Click(accounts, "Neu...", "New...");
                    AutomationElement wizard = WaitChildWindow(profileWindow, new[] { "Konto hinzufügen", "Add Account" }, 10000);
                    if (wizard == null) throw new IOException("Outlooks Konto-Assistent wurde nicht geöffnet.");
                    SelectRadio(wizard, "Manuelle Konfiguration oder zusätzliche Servertypen", "Manual setup or additional server types");
                    Click(wizard, "Weiter >", "Next >");
                    SelectRadio(wizard, "POP oder IMAP", "POP or IMAP");
                    Click(wizard, "Weiter >", "Next >");
                    FillDetails(profileWindow, wizard, server, email, password, useImap, report);
                }
                // After the wizard, the account list is searched again on every pass for up to 12
                // seconds, until an entry with the address appears.
                DateTime deadline = DateTime.UtcNow.AddSeconds(12);
                AutomationElement listedAccounts = null;
                while (DateTime.UtcNow < deadline)
                {
                    AutomationElement liveAccounts = FindChildWindow(profileWindow, new[] { "Kontoeinstellungen", "Account Settings" });
                    if (liveAccounts != null && liveAccounts.FindAll(TreeScope.Descendants,
                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataItem))
                        .Cast<AutomationElement>().Any(e => string.Equals(e.Current.Name, email, StringComparison.OrdinalIgnoreCase)))
                    {
                        listedAccounts = liveAccounts;
                        break;
                    }
                    Thread.Sleep(100);
                }
                if (listedAccounts == null)
                    throw new IOException("Outlook zeigt das Konto nach dem Assistenten nicht in der Kontoliste. Bitte den sichtbaren Dialog prüfen.");
                report("Konto in Outlook bestätigt. Schließe die Einrichtungsdialoge …");
                // Dialogs are closed innermost first. Each close waits for its window to disappear
                // before the next one starts.
                CloseNativeDialog(listedAccounts, "Kontoeinstellungen");
                CloseNativeDialog(properties, "Profileigenschaften");
                CloseNativeDialog(profileWindow, "Profilverwaltung");
                CloseNativeDialog(setup, "Mail-Setup");
            }
        }

        /// <summary>
        /// Closes a dialog by posting WM_CLOSE and waits up to 6 seconds for its handle to become
        /// invalid. An element that is no longer available, or a handle that is already invalid,
        /// counts as closed.
        /// </summary>
        private static void CloseNativeDialog(AutomationElement window, string description)
        {
            int handleValue;
            try { handleValue = window.Current.NativeWindowHandle; }
            catch (ElementNotAvailableException) { return; }
            // A zero handle means there is no native window to close, and that is reported as an
            // error rather than taken as closed.
            if (handleValue == 0) throw new IOException(description + " hat keinen Fenster-Handle.");
            IntPtr handle = new IntPtr(handleValue);
            if (!IsWindow(handle)) return;
            if (!PostMessage(handle, WmClose, IntPtr.Zero, IntPtr.Zero)) throw new IOException(description + " konnte nicht geschlossen werden.");
            DateTime deadline = DateTime.UtcNow.AddSeconds(6);
            while (DateTime.UtcNow < deadline)
            {
                if (!IsWindow(handle)) return;
                Thread.Sleep(100);
            }
            throw new IOException(description + " ist nach dem Kontotest noch geöffnet.");
        }

        /// <summary>
        /// Polls the top-level windows every 200 ms for an exact title match, ignoring case.
        /// Returns null on timeout, and every caller turns that into an exception.
        /// </summary>
        private static AutomationElement WaitWindow(string[] names, int timeout)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            while (DateTime.UtcNow < deadline)
            {
                foreach (AutomationElement window in AutomationElement.RootElement.FindAll(TreeScope.Children,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)))
                {
                    string title = window.Current.Name;
                    if (names.Any(n => string.Equals(n, title, StringComparison.OrdinalIgnoreCase))) return window;
                }
                Thread.Sleep(200);
            }
            return null;
        }

        /// <summary>
        /// Like WaitWindow, but it searches the whole subtree of root instead of the top-level
        /// windows.
        /// </summary>
        private static AutomationElement WaitChildWindow(AutomationElement root, string[] names, int timeout)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            while (DateTime.UtcNow < deadline)
            {
                foreach (AutomationElement window in root.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)))
                    if (names.Any(n => string.Equals(n, window.Current.Name, StringComparison.OrdinalIgnoreCase))) return window;
                Thread.Sleep(200);
            }
            return null;
        }

        private static AutomationElement Find(AutomationElement root, ControlType type, params string[] names)
        {
            AutomationElement found = FindOptional(root, type, names);
            if (found == null) throw new IOException("Steuerelement " + string.Join("/", names) + " nicht eindeutig gefunden (0).");
            return found;
        }

        /// <summary>
        /// Returns null when nothing matches and throws when more than one control matches, so an
        /// ambiguous dialog is never clicked at random.
        /// </summary>
        private static AutomationElement FindOptional(AutomationElement root, ControlType type, params string[] names)
        {
            List<AutomationElement> matches = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, type)).Cast<AutomationElement>()
                .Where(e => names.Any(n => string.Equals(e.Current.Name.Trim(), n, StringComparison.OrdinalIgnoreCase))).ToList();
            if (matches.Count > 1) throw new IOException("Steuerelement " + string.Join("/", names) + " nicht eindeutig gefunden (" + matches.Count + ").");
            return matches.Count == 1 ? matches[0] : null;
        }

        /// <summary>
        /// Presses the one button whose trimmed name matches any of the given names, retrying for
        /// up to 10 seconds. The first name only appears in the error text.
        /// </summary>
        private static void Click(AutomationElement root, params string[] names)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            bool seen = false;
            bool enabled = false;
            bool win32Control = false;
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    AutomationElement button = FindOptional(root, ControlType.Button, names);
                    if (button != null)
                    {
                        seen = true;
                        if (button.Current.IsEnabled)
                        {
                            enabled = true;
                            int handleValue = button.Current.NativeWindowHandle;
                            IntPtr buttonHandle = new IntPtr(handleValue);
                            if (handleValue != 0 && IsWindow(buttonHandle))
                            {
                                win32Control = true;
                                if (IsWindowEnabled(buttonHandle))
                                {
                                    int rootHandle = root.Current.NativeWindowHandle;
                                    if (rootHandle != 0) SetForegroundWindow(new IntPtr(rootHandle));
                                    // PostMessage returns at once, so a button that opens a modal
                                    // dialog does not hold this thread until that dialog closes.
                                    // If posting fails, the loop tries again.
                                    if (PostMessage(buttonHandle, BmClick, IntPtr.Zero, IntPtr.Zero)) return;
                                }
                            }
                            else if (root.Current.IsEnabled && !button.Current.IsOffscreen)
                            {
                                Rect rect = button.Current.BoundingRectangle;
                                // Skips collapsed or zero-sized elements, whose centre would not
                                // hit the button.
                                if (rect.Width > 2 && rect.Height > 2)
                                {
                                    int rootHandle = root.Current.NativeWindowHandle;
                                    if (rootHandle != 0) SetForegroundWindow(new IntPtr(rootHandle));
                                    // Clicks the centre of the element. Left 100 and width 81 give
                                    // 100 + 40.5 = 140.5, which is cast to 140.
                                    if (SetCursorPos((int)(rect.Left + rect.Width / 2), (int)(rect.Top + rect.Height / 2)))
                                    {
                                        mouse_event(MouseLeftDown, 0, 0, 0, UIntPtr.Zero);
                                        mouse_event(MouseLeftUp, 0, 0, 0, UIntPtr.Zero);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (ElementNotAvailableException) { }
                catch (ElementNotEnabledException) { }
                catch (InvalidOperationException) { }
                // The three swallowed exceptions occur while dialogs are being rebuilt between
                // wizard pages. They only lead to another attempt until the 10-second deadline.
                Thread.Sleep(75);
            }
            // The three flags show how far the last attempt got, so a timeout tells apart "never
            // found", "disabled" and "no Win32 handle".
            throw new IOException("Outlook-Schaltfläche '" + names[0] + "' nach 10 Sekunden nicht klickbar (gefunden=" + seen + ", UI-aktiv=" + enabled + ", Win32-Handle=" + win32Control + "). Bitte den sichtbaren Dialog prüfen.");
        }

        private static void SelectListItem(AutomationElement root, string value)
        {
            ((SelectionItemPattern)Find(root, ControlType.ListItem, value).GetCurrentPattern(SelectionItemPattern.Pattern)).Select();
        }
        /// <summary>
        /// Polls for up to 8 seconds until exactly one control of the type has the ID. A duplicate
        /// throws at once instead of waiting.
        /// </summary>
        private static AutomationElement FindById(AutomationElement root, ControlType type, string id)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < deadline)
            {
                List<AutomationElement> matches = root.FindAll(
                    TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, type)).Cast<AutomationElement>()
                    .Where(e => e.Current.AutomationId == id).ToList();
                if (matches.Count == 1) return matches[0];
                if (matches.Count > 1) throw new IOException("Outlook-Steuerelement " + id + " ist mehrfach vorhanden.");
                Thread.Sleep(75);
            }
            throw new IOException("Outlook-Steuerelement " + id + " wurde nach 8 Sekunden nicht angezeigt.");
        }
        private static string GetValue(AutomationElement element) { return ((ValuePattern)element.GetCurrentPattern(ValuePattern.Pattern)).Current.Value; }
        private static void SetValue(AutomationElement root, ControlType type, string id, string value)
        {
            AutomationElement element = FindById(root, type, id);
            ((ValuePattern)element.GetCurrentPattern(ValuePattern.Pattern)).SetValue(value);
            // Every field except 350, which FillDetails fills with the password, is read back and
            // must equal the written value exactly.
            if (id != "350" && GetValue(element) != value)
                throw new IOException("Outlook hat Eingabe " + id + " nicht übernommen.");
        }
        /// <summary>
        /// Selects by the item's exact text through native combo messages, which need a real window
        /// handle.
        /// </summary>
        private static void SelectCombo(AutomationElement root, string id, string value)
        {
            AutomationElement element = FindById(root, ControlType.ComboBox, id);
            int handleValue = element.Current.NativeWindowHandle;
            if (handleValue == 0)
                throw new IOException("Outlook-Auswahlfeld " + id + " hat keinen nativen Handle.");
            IntPtr combo = new IntPtr(handleValue);
            // wParam -1 makes CB_FINDSTRINGEXACT search the whole list from the first item. A
            // negative result means the text is not offered, so nothing is selected and the call
            // throws.
            int index = SendMessage(combo, CbFindStringExact, new IntPtr(-1), value).ToInt32();
            if (index < 0)
                throw new IOException("Outlook bietet '" + value + "' im Auswahlfeld " + id + " nicht an.");
            // CB_SETCURSEL returns the new index on success. Any other value means the selection
            // did not take.
            if (SendMessage(combo, CbSetCurSel, new IntPtr(index), IntPtr.Zero).ToInt32() != index)
                throw new IOException("Outlook hat '" + value + "' im Auswahlfeld " + id + " nicht ausgewählt.");
            IntPtr parent = GetParent(combo);
            int controlId = GetDlgCtrlID(combo);
            if (parent == IntPtr.Zero || controlId <= 0)
                throw new IOException("Outlook-Auswahlfeld " + id + " konnte die Änderung nicht bestätigen.");
            // CB_SETCURSEL does not send CBN_SELCHANGE, so the dialog is told of the change by
            // posting WM_COMMAND with the notification code in the high word and the control ID in
            // the low word. With control ID 0x03F0 the wParam is (1 << 16) | 0x03F0 = 0x000103F0.
            PostMessage(parent, WmCommand, new IntPtr((CbnSelChange << 16) | (controlId & 0xffff)), combo);
            // The selection is confirmed twice, through the native index and through the
            // automation value, before the combo counts as set.
            if (SendMessage(combo, CbGetCurSel, IntPtr.Zero, IntPtr.Zero).ToInt32() != index
                || GetValue(element) != value)
                throw new IOException("Outlook hat die Auswahl '" + value + "' im Feld " + id + " nicht gespeichert.");
        }
        /// <summary>
        /// The checkbox is found again on every pass, and only the state read after Toggle counts.
        /// A no-op toggle or an intermediate state is retried until 8 seconds have passed.
        /// </summary>
        private static void SetToggle(AutomationElement root, string id, bool value)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    AutomationElement element = FindById(root, ControlType.CheckBox, id);
                    TogglePattern toggle = (TogglePattern)element.GetCurrentPattern(TogglePattern.Pattern);
                    if ((toggle.Current.ToggleState == ToggleState.On) == value) return;
                    if (element.Current.IsEnabled)
                    {
                        toggle.Toggle();
                        if ((toggle.Current.ToggleState == ToggleState.On) == value)
                            return;
                    }
                }
                catch (ElementNotAvailableException) { }
                catch (ElementNotEnabledException) { }
                catch (InvalidOperationException) { }
                Thread.Sleep(100);
            }
            throw new IOException("Outlook hat die Option " + id + " nicht aktiviert. Bitte den sichtbaren Dialog prüfen.");
        }
        /// <summary>
        /// Selects the first enabled, uniquely named radio button. The selection itself is not read
        /// back.
        /// </summary>
        private static void SelectRadio(AutomationElement root, params string[] names)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    AutomationElement element = FindOptional(root, ControlType.RadioButton, names);
                    if (element != null && element.Current.IsEnabled)
                    {
                        ((SelectionItemPattern)element.GetCurrentPattern(
                            SelectionItemPattern.Pattern)).Select();
                        return;
                    }
                }
                catch (ElementNotAvailableException) { }
                catch (ElementNotEnabledException) { }
                catch (InvalidOperationException) { }
                Thread.Sleep(75);
            }
            throw new IOException("Outlook hat die Auswahl '" + names[0] + "' nicht angezeigt.");
        }
        private static void SelectTab(AutomationElement root, params string[] names) { ((SelectionItemPattern)Find(root, ControlType.TabItem, names).GetCurrentPattern(SelectionItemPattern.Pattern)).Select(); }

        private static void FillDetails(AutomationElement root, AutomationElement wizard, ServerPreset server, string email, string password, bool useImap, Action<string> report)
        {
            string name = string.Join(" ", email.Split('@')[0].Split('.').Select(s => s.Length == 0 ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1)));
            SetValue(wizard, ControlType.Edit, "357", name);
            SetValue(wizard, ControlType.Edit, "358", email);
            SelectCombo(wizard, "376", useImap ? "IMAP" : "POP3");
            SetValue(wizard, ControlType.Edit, "370", useImap ? server.ImapHost : server.PopHost);
            SetValue(wizard, ControlType.Edit, "371", server.SmtpHost);
            SetValue(wizard, ControlType.Edit, "355", email);
            SetValue(wizard, ControlType.Edit, "350", password);
            SetToggle(wizard, "351", true);
            SetToggle(wizard, "352", false);

            report("Öffne 'Weitere Einstellungen' für SMTP-Authentifizierung und TLS-Ports …");
            Click(wizard, "Weitere Einstellungen", "More Settings");
            AutomationElement settings = WaitChildWindow(root, new[] { "Internet-E-Mail-Einstellungen", "Internet E-mail Settings" }, 8000);
            if (settings == null) throw new IOException("Erweiterte E-Mail-Einstellungen wurden nicht geöffnet.");
            SelectTab(settings, "Postausgangsserver", "Outgoing Server");
            SetToggle(settings, "265", true);
            // SelectRadio waits until the radio is enabled, so it runs after 265 is switched on.
            SelectRadio(settings, "Gleiche Einstellungen wie für Posteingangsserver verwenden", "Use same settings as my incoming mail server");
            SelectTab(settings, "Erweitert", "Advanced");
            if (useImap)
            {
                SetValue(settings, ControlType.Edit, "253", server.ImapPort.ToString()); SelectCombo(settings, "254", "SSL/TLS");
            }
            else
            {
                SetValue(settings, ControlType.Edit, "239", server.PopPort.ToString()); SetToggle(settings, "240", true);
                SetToggle(settings, "237", true); SetToggle(settings, "238", false); SetToggle(settings, "234", false);
            }
            SetValue(settings, ControlType.Edit, "241", server.SmtpPort.ToString()); SelectCombo(settings, "242", server.SmtpSecurity);
            report("Bestätige die erweiterten TLS-Einstellungen …");
            Click(settings, "OK");

            report("Outlook übernimmt die Kontoeinstellungen …");
            // After Next, Outlook may run its own account test in a separate window. This loop
            // watches that window and the wizard together for up to 120 seconds.
            Click(wizard, "Weiter >", "Next >");
            string[] wizardTitles = { "Konto hinzufügen", "Add Account", "Konto ändern", "Change Account" };
            DateTime deadline = DateTime.UtcNow.AddSeconds(120);
            bool testPassed = false;
            bool wizardAccepted = false;
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    // The test window may not be inside root's tree, so top-level windows of the
                    // same process are also searched.
                    AutomationElement testWindow = FindWindowInProcess(root,
                        new[] { "Kontoeinstellungen testen", "Test Account Settings" });
                    if (testWindow != null)
                    {
                        string[] lines = testWindow.FindAll(TreeScope.Descendants,
                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text))
                            .Cast<AutomationElement>().Select(e => e.Current.Name).ToArray();
                        // The failure text is checked before the success text, so a window that
                        // shows both is treated as a failure.
                        if (lines.Any(m => m.IndexOf("Fehler beim Ausführen der Tests", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.IndexOf("errors occurred while testing", StringComparison.OrdinalIgnoreCase) >= 0))
                            throw new IOException("Outlooks eigener Kontotest ist fehlgeschlagen. Bitte den Reiter 'Fehler' im sichtbaren Testfenster prüfen.");
                        // testPassed ensures the test window's Close button is pressed only once,
                        // even if the window is still found on later passes.
                        if (!testPassed && lines.Any(m => m.IndexOf("Alle Tests wurden erfolgreich ausgeführt", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.IndexOf("all tests completed successfully", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            report("IMAP/POP3 und Testnachricht erfolgreich. Schließe Outlooks Testfenster …");
                            Click(testWindow, "Schließen", "Close");
                            testPassed = true;
                        }
                    }
                    AutomationElement window = FindChildWindow(root, wizardTitles);
                    // The loop ends only once the wizard window is gone and either the test passed
                    // or Finish was pressed. A wizard that disappears before either keeps the loop
                    // waiting until the deadline.
                    if (window == null)
                    {
                        if (testPassed || wizardAccepted) return;
                        Thread.Sleep(150); continue;
                    }
                    if (!wizardAccepted)
                    {
                        // Finish is pressed only when it is already enabled, so Click's own
                        // 10-second wait is not spent on a button that is still disabled.
                        AutomationElement accept = window.FindAll(TreeScope.Descendants,
                            new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button))
                            .Cast<AutomationElement>().FirstOrDefault(e => new[] { "Fertig stellen", "Fertig", "Finish" }.Any(n => string.Equals(n, e.Current.Name, StringComparison.OrdinalIgnoreCase)) && e.Current.IsEnabled);
                        if (accept != null) { report("Outlook-Konto fertigstellen …"); Click(window, "Fertig stellen", "Fertig", "Finish"); wizardAccepted = true; }
                    }
                }
                catch (ElementNotAvailableException) { } catch (ElementNotEnabledException) { } catch (InvalidOperationException) { }
                Thread.Sleep(150);
            }
            throw new IOException("Outlooks Kontodialog ist nach 120 Sekunden nicht fertig. Bitte das sichtbare Testfenster prüfen.");
        }

        /// <summary>
        /// The window is looked up in root's subtree first, then among the top-level windows with
        /// the same process ID.
        /// </summary>
        private static AutomationElement FindWindowInProcess(AutomationElement root, string[] names)
        {
            AutomationElement direct = FindChildWindow(root, names);
            if (direct != null) return direct;
            int parentProcess = root.Current.ProcessId;
            return AutomationElement.RootElement.FindAll(TreeScope.Children,
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)).Cast<AutomationElement>()
                .FirstOrDefault(w => w.Current.ProcessId == parentProcess
                    && names.Any(n => string.Equals(n, w.Current.Name, StringComparison.OrdinalIgnoreCase)));
        }
        private static AutomationElement FindChildWindow(AutomationElement root, string[] names)
        {
            return root.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window)).Cast<AutomationElement>()
                .FirstOrDefault(w => names.Any(n => string.Equals(n, w.Current.Name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
