/*
 * Runs the serial-modem side of the main window and two dialogs that are built in code. Each
 * exchange opens a port at 115200 8N1, writes an AT command and polls ReadExisting on a stopwatch
 * until a terminator or a timeout; blocking work runs inside Task.Run and the UI is updated after
 * each await. Detection runs AT+COPS? on every listed port, maps the three operator keys to ports
 * in ussdSettings, saves the settings if they changed, then refreshes each operator's signal text
 * from AT+CSQ. ResetPortsAsync reloads the port list before detection. The backup and SMS-archive
 * dialogs share state between controls through local variables that their event lambdas capture.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

namespace FlexyUSSDWindows
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Runs a whole USSD exchange on a new port and returns the raw text of each step joined by
        /// CRLF. A setup command whose reply lacks "OK" throws InvalidOperationException, which
        /// surfaces to the awaiting caller. The port is disposed when the lambda leaves, whether it
        /// returns or throws.
        /// </summary>
        private Task<string> SendUssdWithOptionalConfirmAsync(string portName, string ussdCommand, bool autoConfirmWithOne)
        {
            return Task.Run(() =>
            {
                using (SerialPort port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One))
                {
                    port.Encoding = Encoding.ASCII;
                    port.NewLine = "\r";
                    // These timeouts govern Write. The reads below use ReadExisting inside their
                    // own stopwatch loops, so the waits come from SendAtCommand's 5 s and
                    // WaitForResponse's timeoutMs.
                    port.ReadTimeout = 10000;
                    port.WriteTimeout = 10000;

                    port.Open();
                    // Stale bytes from earlier traffic are dropped so the first AT reply is not
                    // mixed with them.
                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();

                    // Each setup reply is tested with an ordinal, case-sensitive Contains("OK").
                    // The text includes any echoed command, so only the "OK" substring matters.
                    string response = SendAtCommand(port, "AT");
                    if (string.IsNullOrEmpty(response) || !response.Contains("OK"))
                    {
                        throw new InvalidOperationException($"Modem did not respond to AT command. Response: {response}");
                    }

                    // Verbose error reporting makes a failing command's reply carry a readable
                    // reason, which the exception messages below include.
                    response = SendAtCommand(port, "AT+CMEE=2");
                    if (string.IsNullOrEmpty(response) || !response.Contains("OK"))
                    {
                        throw new InvalidOperationException($"Failed to enable modem error reporting. Response: {response}");
                    }

                    response = SendAtCommand(port, "AT+CSCS=\"GSM\"");
                    if (string.IsNullOrEmpty(response) || !response.Contains("OK"))
                    {
                        throw new InvalidOperationException($"Failed to set character set GSM. Response: {response}");
                    }

                    response = SendAtCommand(port, "AT+CMGF=1");
                    if (string.IsNullOrEmpty(response) || !response.Contains("OK"))
                    {
                        throw new InvalidOperationException($"Failed to set text mode on the modem. Response: {response}");
                    }

                    // Quotes, CR and LF are stripped so the code cannot close the quoted parameter
                    // or end the command line early. Null becomes empty, and `*1"23` followed by a
                    // CR becomes `*123`.
                    string safeUssdCommand = (ussdCommand ?? string.Empty).Replace("\"", string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
                    // Only an empty reply counts as a failure here. An ERROR reply is passed back
                    // to the caller in the returned text instead of being thrown.
                    response = SendAtCommand(port, $"AT+CUSD=1,\"{safeUssdCommand}\",15");
                    if (string.IsNullOrEmpty(response))
                    {
                        throw new InvalidOperationException("No response received after sending USSD command.");
                    }

                    // The network's answer arrives later as an unsolicited "+CUSD:" line. It must
                    // be awaited before any further SendAtCommand, because that call discards the
                    // input buffer. A +CUSD line that arrived in the same chunk as "OK" is already
                    // inside response, and this wait then runs the full 15 s.
                    string initialUssdResponse = WaitForResponse(port, 15000, "+CUSD:");
                    if (!string.IsNullOrEmpty(initialUssdResponse))
                    {
                        response = $"{response}\r\n{initialUssdResponse}";
                    }

                    // Answers the menu with "1" in the same session without inspecting the first
                    // reply. Its command reply and its +CUSD answer are appended the same way as
                    // above.
                    if (autoConfirmWithOne)
                    {
                        string confirmationCommandResponse = SendAtCommand(port, "AT+CUSD=1,\"1\",15");
                        if (!string.IsNullOrEmpty(confirmationCommandResponse))
                        {
                            response = $"{response}\r\n{confirmationCommandResponse}";
                        }

                        string confirmationResponse = WaitForResponse(port, 15000, "+CUSD:");
                        if (!string.IsNullOrEmpty(confirmationResponse))
                        {
                            response = $"{response}\r\n{confirmationResponse}";
                        }
                    }

                    return response;
                }
            });
        }

        /// <summary>
        /// Event handlers must be async void. The work lives in DetectPortAndSignalAsync so that
        /// other callers can await it.
        /// </summary>
        private async void detectPortButton_Click(object sender, EventArgs e)
        {
            await DetectPortAndSignalAsync();
        }

        /// <summary>
        /// Detection continues when there are no COM ports but an ADB device answers. The probe
        /// then returns an empty dictionary and only the ADB serial can change.
        /// </summary>
        private async Task DetectPortAndSignalAsync()
        {
            string[] availablePorts = SerialPort.GetPortNames();
            // Looks for a device using the configured serial. The first out value gives the serial
            // that was actually found, and the second is unused.
            bool adbDetected = AndroidAdbService.TryGetConnectedDevice(
                ussdSettings.DjezzyAdbDeviceSerial,
                out string adbDeviceSerial,
                out _);

            if (availablePorts.Length == 0 && !adbDetected)
            {
                MessageBox.Show("No COM ports or authorized ADB phone detected.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Dictionary<string, string> detectedPorts = await DetectOperatorPortsAsync(availablePorts);
            bool settingsChanged = false;
            // `|=` is used rather than `||` so that all three ApplyDetectedPort calls run.
            // Short-circuiting would skip the later operators once one of them had changed.
            settingsChanged |= ApplyDetectedPort("MOBILIS", detectedPorts);
            settingsChanged |= ApplyDetectedPort("OOREDOO", detectedPorts);
            settingsChanged |= ApplyDetectedPort("DJEZZY", detectedPorts);
            // The stored ADB serial is replaced only when the ADB option is on and the found
            // serial differs, ignoring case.
            if (adbDetected &&
                ussdSettings.DjezzyUseAdb &&
                !string.Equals(ussdSettings.DjezzyAdbDeviceSerial, adbDeviceSerial, StringComparison.OrdinalIgnoreCase))
            {
                ussdSettings.DjezzyAdbDeviceSerial = adbDeviceSerial;
                settingsChanged = true;
            }

            // Settings are written only when a port or serial actually changed.
            if (settingsChanged)
            {
                UssdSettingsStore.Save(ussdSettings);
            }

            // Takes the configured port of the operator shown in the combo. When it has none, it
            // falls back to the first value the detection dictionary yields, which may be null if
            // nothing was detected.
            string preferredPort = GetPreferredPortForOperator(operatorComboBox.Text)
                ?? detectedPorts.Values.FirstOrDefault();

            // The combo selection is left unchanged when the chosen port is not in its current
            // item list.
            if (!string.IsNullOrWhiteSpace(preferredPort) && portComboBox.Items.Contains(preferredPort))
            {
                portComboBox.SelectedItem = preferredPort;
            }

            await RefreshAllOperatorSignalsAsync();
        }

        /// <summary>
        /// Writes the detected port into the matching settings field and reports whether anything
        /// was written. It returns false when the key was not detected, the port is blank, or the
        /// port already equals the preferred one ignoring case, so ports differing only in case
        /// count as unchanged.
        /// </summary>
        private bool ApplyDetectedPort(string selectedOperator, IReadOnlyDictionary<string, string> detectedPorts)
        {
            if (!detectedPorts.TryGetValue(selectedOperator, out string detectedPort) ||
                string.IsNullOrWhiteSpace(detectedPort) ||
                string.Equals(GetPreferredPortForOperator(selectedOperator), detectedPort, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            switch (selectedOperator)
            {
                case "MOBILIS":
                    ussdSettings.MobilisPort = detectedPort;
                    break;
                case "OOREDOO":
                    ussdSettings.OoredooPort = detectedPort;
                    break;
                case "DJEZZY":
                    ussdSettings.DjezzyPort = detectedPort;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Ports are probed one after another, each await finishing before the next begins. A probe
        /// can take about 1.5 s plus 2.5 s, so five silent ports cost roughly 20 s. When two ports
        /// report the same operator, the first in portNames wins. Keys ignore case, and ports with
        /// no match are left out.
        /// </summary>
        private async Task<Dictionary<string, string>> DetectOperatorPortsAsync(IEnumerable<string> portNames)
        {
            Dictionary<string, string> detectedPorts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string portName in portNames)
            {
                string operatorName = await DetectOperatorOnPortAsync(portName);
                if (!string.IsNullOrWhiteSpace(operatorName) && !detectedPorts.ContainsKey(operatorName))
                {
                    detectedPorts[operatorName] = portName;
                }
            }

            return detectedPorts;
        }

        /// <summary>
        /// Returns one of the three operator keys or null. Every exception, such as a port that is
        /// busy or absent, is swallowed into null, so such a port is simply not reported.
        /// </summary>
        private async Task<string> DetectOperatorOnPortAsync(string portName)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using SerialPort port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                    port.Encoding = Encoding.ASCII;
                    port.NewLine = "\r";
                    port.ReadTimeout = 1500;
                    port.WriteTimeout = 1500;
                    port.Open();

                    string ok = ReadQuickAtResponse(port, "AT", 1500);
                    // A port that does not answer the bare AT with "OK" within 1.5 s is not
                    // queried further.
                    if (!ok.Contains("OK", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }

                    // The AT+COPS? reply holds the registered operator's name, matched by
                    // substring ignoring case. The checks run in order, so the first key found
                    // wins, and the third key accepts either of two spellings.
                    string cops = ReadQuickAtResponse(port, "AT+COPS?", 2500);
                    if (cops.Contains("MOBILIS", StringComparison.OrdinalIgnoreCase)) return "MOBILIS";
                    if (cops.Contains("OOREDOO", StringComparison.OrdinalIgnoreCase)) return "OOREDOO";
                    if (cops.Contains("DJEZZY", StringComparison.OrdinalIgnoreCase) || cops.Contains("DJAZZY", StringComparison.OrdinalIgnoreCase)) return "DJEZZY";
                }
                catch
                {
                }

                return null;
            });
        }

        /// <summary>
        /// Works like SendAtCommand, but with a caller-given timeout and stopping only on "OK" or
        /// "ERROR", ignoring case. On timeout it returns whatever accumulated, possibly empty.
        /// Polling every 100 ms means a reply is noticed up to about 100 ms after it lands.
        /// </summary>
        private static string ReadQuickAtResponse(SerialPort port, string command, int timeoutMs)
        {
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            port.Write(command + "\r");
            Stopwatch stopwatch = Stopwatch.StartNew();
            StringBuilder response = new StringBuilder();
            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                string chunk = port.ReadExisting();
                if (!string.IsNullOrEmpty(chunk))
                {
                    response.Append(chunk);
                    if (response.ToString().Contains("OK", StringComparison.OrdinalIgnoreCase) || response.ToString().Contains("ERROR", StringComparison.OrdinalIgnoreCase)) break;
                }
                Thread.Sleep(100);
            }
            return response.ToString();
        }

        /// <summary>
        /// Opens the port by name for a single AT exchange. It is true only when the reply contains
        /// "OK", and any exception, such as the port already being in use, yields false.
        /// </summary>
        private async Task<bool> IsModemResponsiveAsync(string portName)
        {
            return await Task.Run(() =>
            {
                try
                {
                    string response = SendAtCommand(portName, "AT");
                    return response != null && response.Contains("OK");
                }
                catch
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Refreshes all three operators, not only the one selected in the combo.
        /// </summary>
        private async Task RefreshSignalAsync()
        {
            await RefreshAllOperatorSignalsAsync();
        }

        /// <summary>
        /// Each refresh completes before the next starts, so the labels update in turn and only one
        /// signal query holds a serial port at a time.
        /// </summary>
        private async Task RefreshAllOperatorSignalsAsync()
        {
            await RefreshOperatorSignalAsync("MOBILIS");
            await RefreshOperatorSignalAsync("OOREDOO");
            await RefreshOperatorSignalAsync("DJEZZY");
        }

        /// <summary>
        /// Shows "checking..." first. On the ADB path it reports connection state only, as full or
        /// empty bars, with no signal reading. On the serial path the configured port must appear
        /// in the current system port list, compared ignoring case, before it is opened.
        /// </summary>
        private async Task RefreshOperatorSignalAsync(string selectedOperator)
        {
            SetOperatorSignalText(selectedOperator, "checking...");

            if (UsesAdbForOperator(selectedOperator))
            {
                bool adbOk = AndroidAdbService.TryGetConnectedDevice(
                    ussdSettings.DjezzyAdbDeviceSerial,
                    out _,
                    out _);
                SetOperatorSignalText(selectedOperator, adbOk ? "[|||||] ADB connected" : "[-----] ADB not connected");
                return;
            }

            string portName = GetPreferredPortForOperator(selectedOperator);
            if (string.IsNullOrWhiteSpace(portName) || !SerialPort.GetPortNames().Contains(portName, StringComparer.OrdinalIgnoreCase))
            {
                SetOperatorSignalText(selectedOperator, "port not found");
                return;
            }

            string signal = await GetSignalStrengthTextAsync(portName);
            SetOperatorSignalText(selectedOperator, signal);
        }

        /// <summary>
        /// Any operator other than MOBILIS or OOREDOO is drawn on the third set of controls. The
        /// label shows the upper-cased operator name over the text after the bars, e.g. "-75 dBm".
        /// The bar count is taken from the text.
        /// </summary>
        private void SetOperatorSignalText(string selectedOperator, string signalText)
        {
            (Label label, SignalBarsControl barsControl) = selectedOperator switch
            {
                "MOBILIS" => (mobilisSignalLabel, mobilisSignalBars),
                "OOREDOO" => (ooredooSignalLabel, ooredooSignalBars),
                _ => (operatorCSignalLabel, operatorCSignalBars)
            };

            // The text must be "[", then bars, then dashes, then "]" and the rest. For example,
            // "[|||--] -77 dBm" gives 3 segments and "-77 dBm". Texts such as "checking..." or
            // "port not found" do not match, so the bars drop to 0 and the whole text is shown.
            Match match = Regex.Match(signalText ?? string.Empty, @"^\[(?<bars>\|*)-*\]\s*(?<value>.*)$");
            if (barsControl != null)
            {
                barsControl.ActiveSegments = match.Success ? match.Groups["bars"].Value.Length : 0;
            }

            // The label has two lines: the operator key on top and the value or status below.
            label.Text = selectedOperator.ToUpperInvariant() + Environment.NewLine + (match.Success ? match.Groups["value"].Value : signalText);
        }

        /// <summary>
        /// Queries AT+CSQ and turns its first field into bar-format text. Every path, including
        /// exceptions, returns text in the "[bars] value" form that SetOperatorSignalText parses. A
        /// value of 99 is the standard's "not known or not detectable" code and is shown as
        /// "Unknown".
        /// </summary>
        private async Task<string> GetSignalStrengthTextAsync(string portName)
        {
            return await Task.Run(() =>
            {
                try
                {
                    string response = SendAtCommand(portName, "AT+CSQ");
                    if (string.IsNullOrEmpty(response))
                    {
                        return "[-----] N/A";
                    }

                    string[] lines = response.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    string csqLine = lines.FirstOrDefault(line => line.Trim().StartsWith("+CSQ:"));
                    if (csqLine == null)
                    {
                        return "[-----] N/A";
                    }

                    // For a line like "+CSQ: 18,99", the split gives " 18" and "99". Only the
                    // first field is used, and it parses to rssi 18. A line with nothing after the
                    // colon ends at the TryParse failure below.
                    string[] values = csqLine.Split(':')[1].Split(',');
                    if (values.Length < 1)
                    {
                        return "[-----] N/A";
                    }

                    if (!int.TryParse(values[0].Trim(), out int rssi))
                    {
                        return "[-----] N/A";
                    }

                    if (rssi == 99)
                    {
                        return "[-----] Unknown";
                    }

                    return FormatSignalStrength(rssi);
                }
                catch
                {
                    return "[-----] N/A";
                }
            });
        }

        /// <summary>
        /// Maps the 0–31 CSQ index to bars and dBm, clamping values outside that range to its ends.
        /// dBm follows the standard step of -113 + 2 per index: rssi 18 gives 3 bars, -77 dBm and
        /// "[|||--] -77 dBm". rssi 0 gives 1 bar and -113 dBm, so any known value shows at least
        /// one bar, and 31 gives 5 bars and -51 dBm.
        /// </summary>
        private static string FormatSignalStrength(int rssi)
        {
            int clampedRssi = Math.Clamp(rssi, 0, 31);
            int barCount = clampedRssi switch
            {
                < 10 => 1,
                < 15 => 2,
                < 20 => 3,
                < 25 => 4,
                _ => 5
            };

            int dbm = -113 + (2 * clampedRssi);
            string bars = new string('|', barCount) + new string('-', 5 - barCount);
            return $"[{bars}] {dbm} dBm";
        }

        /// <summary>
        /// Core AT exchange. It opens the port if needed, discards both buffers, writes the command
        /// plus CR, then polls every 100 ms for up to 5 s. It stops early on "OK" or "ERROR",
        /// ignoring case, or on a "&gt;" prompt. The result is the raw accumulated text with any
        /// echo; a silent modem gives an empty string rather than an exception.
        /// </summary>
        private string SendAtCommand(SerialPort port, string command)
        {
            if (!port.IsOpen)
            {
                port.Open();
            }

            // Discarding input here also drops any unsolicited line not yet read. This is why
            // WaitForResponse has to run before the next command when a +CUSD answer is still
            // expected.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
            port.Write(command + "\r");

            Stopwatch stopwatch = Stopwatch.StartNew();
            StringBuilder response = new StringBuilder();

            while (stopwatch.ElapsedMilliseconds < 5000)
            {
                string chunk = port.ReadExisting();
                if (!string.IsNullOrEmpty(chunk))
                {
                    response.Append(chunk);
                    string responseStr = response.ToString();

                    if (responseStr.Contains("OK", StringComparison.OrdinalIgnoreCase)
                        || responseStr.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
                        || responseStr.Contains(">", StringComparison.Ordinal))
                    {
                        break;
                    }
                }

                Thread.Sleep(100);
            }

            return response.ToString();
        }

        /// <summary>
        /// Only reads, with no write and no discard. It polls every 250 ms for up to timeoutMs and
        /// stops once the accumulated text contains expectedToken, compared ordinal and
        /// case-sensitive. It returns whatever arrived, which may lack the token or be empty.
        /// </summary>
        private string WaitForResponse(SerialPort port, int timeoutMs, string expectedToken)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            StringBuilder response = new StringBuilder();

            while (stopwatch.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    string chunk = port.ReadExisting();
                    if (!string.IsNullOrEmpty(chunk))
                    {
                        response.Append(chunk);
                        if (response.ToString().Contains(expectedToken))
                        {
                            break;
                        }
                    }
                }
                catch (TimeoutException)
                {
                }

                Thread.Sleep(250);
            }

            return response.ToString();
        }

        /// <summary>
        /// Creates a fresh port for a single command and disposes it afterwards, so no state
        /// carries over between calls. The port starts closed, and the other overload opens it.
        /// </summary>
        private string SendAtCommand(string portName, string command)
        {
            using (SerialPort port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One))
            {
                port.Encoding = Encoding.ASCII;
                port.NewLine = "\r";
                port.ReadTimeout = 2000;
                port.WriteTimeout = 2000;

                return SendAtCommand(port, command);
            }
        }

        /// <summary>
        /// Both the button and the menu item run the same reset-and-detect sequence.
        /// </summary>
        private async void refreshButton_Click(object sender, EventArgs e)
        {
            await ResetPortsAsync();
        }

        private async void refreshPortsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await ResetPortsAsync();
        }

        /// <summary>
        /// Both buttons are disabled for the whole sequence so that a second click cannot start an
        /// overlapping detection, and the finally block re-enables them even when detection throws.
        /// The sequence empties the combo, pauses 250 ms, reloads the port list and then detects.
        /// </summary>
        private async Task ResetPortsAsync()
        {
            refreshButton.Enabled = false;
            detectPortButton.Enabled = false;

            try
            {
                portComboBox.SelectedIndex = -1;
                portComboBox.Items.Clear();
                await Task.Delay(250);
                LoadAvailablePorts();
                await DetectPortAndSignalAsync();
            }
            finally
            {
                refreshButton.Enabled = true;
                detectPortButton.Enabled = true;
            }
        }

        private async void autoDetectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            await DetectPortAndSignalAsync();
        }

        /// <summary>
        /// Reuses the offers button handler, passing on the menu item's sender and event args.
        /// </summary>
        private void ooredoo585MenuToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ooredooOffersButton_Click(sender, e);
        }

        /// <summary>
        /// A null result means the prompt was cancelled and nothing changes. Otherwise the new
        /// settings replace the old, are saved, and the port and the credit displays are refreshed
        /// from them.
        /// </summary>
        private async void configureUssdCommandsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            UssdSettings updatedSettings = PromptForUssdSettings(ussdSettings);
            if (updatedSettings == null)
            {
                return;
            }

            ussdSettings = updatedSettings;
            UssdSettingsStore.Save(ussdSettings);
            SetPortForSelectedOperator();
            await RefreshSoldCreditsAsync();
            await RefreshAllOperatorSoldButtonsAsync();
        }

        private void savePhonebookToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SavePhonebook();
            MessageBox.Show("Phonebook saved successfully.", "Phonebook", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void exportPhonebookToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ExportPhonebook();
        }

        private void importPhonebookDatToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ImportPhonebookFromDat();
        }

        /// <summary>
        /// One handler serves two menu items, and the sender's identity decides between the manager
        /// dialog and a direct restore.
        /// </summary>
        private void restorePhonebookBackupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (ReferenceEquals(sender, phonebookBackupManagerToolStripMenuItem))
            {
                ShowPhonebookBackupManagerDialog();
            }
            else
            {
                RestorePhonebookFromBackup();
            }
        }

        private void readReceivedSmsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowReceivedSmsArchiveDialog();
        }

        /// <summary>
        /// Every exception is swallowed, so a failed backup never interrupts the caller. A backup
        /// is made only when the freshly loaded settings have AutoBackupEnabled.
        /// </summary>
        private void TryCreateAutomaticBackup()
        {
            try
            {
                BackupSettings settings = ApplicationBackupService.LoadSettings();
                if (settings.AutoBackupEnabled)
                {
                    ApplicationBackupService.CreateBackup(settings);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// settings is loaded once and changed only by Save. Backup and Import use the same object,
        /// so edits made in the controls take effect for them only after Save is clicked.
        /// </summary>
        private void ShowApplicationBackupDialog()
        {
            BackupSettings settings = ApplicationBackupService.LoadSettings();
            using Form dialog = new Form
            {
                Text = "Backup / Restore",
                Width = 650,
                Height = 310,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            };

            Label label = new Label { Left = 14, Top = 18, Width = 600, Text = "Emplacement de sauvegarde" };
            ComboBox destinationCombo = new ComboBox { Left = 14, Top = 40, Width = 210, DropDownStyle = ComboBoxStyle.DropDownList };
            destinationCombo.Items.AddRange(new object[] { "Dropbox automatique", "Dossier personnalisé" });
            // Index 0 is the automatic destination and index 1 the custom folder, a mapping that
            // Save reads back. This runs before SelectedIndexChanged is subscribed, so it does not
            // refresh the folder box.
            destinationCombo.SelectedIndex = settings.UseDropbox ? 0 : 1;
            TextBox folderBox = new TextBox { Left = 14, Top = 76, Width = 500 };
            Button browseButton = new Button { Left = 524, Top = 74, Width = 95, Text = "Parcourir" };
            CheckBox autoBackupCheck = new CheckBox
            {
                Left = 14,
                Top = 112,
                Width = 460,
                Text = "Sauvegarde automatique toutes les 15 minutes et à la fermeture",
                Checked = settings.AutoBackupEnabled
            };
            Label statusLabel = new Label { Left = 14, Top = 144, Width = 605, Height = 34 };

            // Enables the folder box and Browse only in custom mode. The box shows the saved
            // custom folder when it is non-blank, and otherwise the default folder from settings.
            // It is passed the saved settings, so switching modes discards text typed but not
            // saved.
            void ApplySettingsToUi(BackupSettings current)
            {
                bool customEnabled = destinationCombo.SelectedIndex == 1;
                folderBox.Enabled = customEnabled;
                browseButton.Enabled = customEnabled;
                folderBox.Text = customEnabled && !string.IsNullOrWhiteSpace(current.CustomFolder)
                    ? current.CustomFolder
                    : current.DropboxFolder;
            }

            destinationCombo.SelectedIndexChanged += (_, _) => ApplySettingsToUi(settings);
            browseButton.Click += (_, _) =>
            {
                using FolderBrowserDialog folderDialog = new FolderBrowserDialog
                {
                    Description = "Choisir le dossier de backup"
                };

                // The folder picker starts in the typed folder only when that path exists.
                if (!string.IsNullOrWhiteSpace(folderBox.Text) && Directory.Exists(folderBox.Text))
                {
                    folderDialog.SelectedPath = folderBox.Text;
                }

                if (folderDialog.ShowDialog(this) == DialogResult.OK)
                {
                    folderBox.Text = folderDialog.SelectedPath;
                }
            };

            Button saveButton = new Button { Left = 14, Top = 194, Width = 135, Text = "Enregistrer" };
            Button backupButton = new Button { Left = 159, Top = 194, Width = 150, Text = "Sauvegarder" };
            Button restoreButton = new Button { Left = 319, Top = 194, Width = 150, Text = "Importer" };
            Button closeButton = new Button { Left = 524, Top = 194, Width = 95, Text = "Fermer", DialogResult = DialogResult.OK };

            // CustomFolder is overwritten only while the folder box is enabled. Saving in
            // automatic mode therefore keeps the previous custom path for later.
            saveButton.Click += (_, _) =>
            {
                settings.UseDropbox = destinationCombo.SelectedIndex == 0;
                settings.AutoBackupEnabled = autoBackupCheck.Checked;
                if (folderBox.Enabled)
                {
                    settings.CustomFolder = folderBox.Text.Trim();
                }

                ApplicationBackupService.SaveSettings(settings);
                statusLabel.Text = "Paramètres de sauvegarde enregistrés.";
            };

            // Errors are shown in both the status label and a message box, and the dialog stays
            // open.
            backupButton.Click += (_, _) =>
            {
                try
                {
                    string created = ApplicationBackupService.CreateBackup(settings);
                    statusLabel.Text = $"Backup créé: {created}";
                    MessageBox.Show(dialog, $"Backup créé avec succès:\n{created}", "Backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    statusLabel.Text = $"Erreur backup: {ex.Message}";
                    MessageBox.Show(dialog, ex.Message, "Backup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // Resolving the backup folder only seeds the picker's start directory. A failure there
            // is ignored so the picker still opens.
            restoreButton.Click += (_, _) =>
            {
                using OpenFileDialog openDialog = new OpenFileDialog
                {
                    Filter = "Backup ZIP (*.zip)|*.zip|Tous les fichiers (*.*)|*.*",
                    Title = "Choisir un backup"
                };

                try
                {
                    string backupsFolder = ApplicationBackupService.ResolveDestinationFolder(settings);
                    if (Directory.Exists(backupsFolder))
                    {
                        openDialog.InitialDirectory = backupsFolder;
                    }
                }
                catch
                {
                }

                if (openDialog.ShowDialog(dialog) != DialogResult.OK)
                {
                    return;
                }

                DialogResult confirm = MessageBox.Show(
                    dialog,
                    "L'import remplacera les fichiers actuels de l'application. Continuer?",
                    "Importer backup",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                // The import proceeds only on an explicit Yes, because it replaces the
                // application's files.
                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                try
                {
                    string restored = ApplicationBackupService.RestoreBackup(openDialog.FileName);
                    // The window works on the restored files from now on, so a later save does not
                    // write the old phonebook or settings back over them.
                    LoadPhonebook();
                    ussdSettings = UssdSettingsStore.Load();
                    statusLabel.Text = $"Backup importé: {restored}";
                    MessageBox.Show(dialog, $"Backup importé avec succès.\nApplication responsable: {restored}", "Importer backup", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    statusLabel.Text = $"Erreur import: {ex.Message}";
                    MessageBox.Show(dialog, ex.Message, "Importer backup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            dialog.Controls.Add(label);
            dialog.Controls.Add(destinationCombo);
            dialog.Controls.Add(folderBox);
            dialog.Controls.Add(browseButton);
            dialog.Controls.Add(autoBackupCheck);
            dialog.Controls.Add(statusLabel);
            dialog.Controls.Add(saveButton);
            dialog.Controls.Add(backupButton);
            dialog.Controls.Add(restoreButton);
            dialog.Controls.Add(closeButton);
            // Sets the initial folder state explicitly, since the index was set before the change
            // handler was attached.
            ApplySettingsToUi(settings);
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Builds a resizable dialog listing archived SMS. The captured categoryFilter and the
        /// nested functions share state, and the Read buttons pull new messages from a SIM into the
        /// archive before reloading the list.
        /// </summary>
        private void ShowReceivedSmsArchiveDialog()
        {
            using Form dialog = new Form
            {
                Width = 940,
                Height = 610,
                Text = "SMS reçus",
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MinimumSize = new Size(760, 460)
            };

            Label label = new Label
            {
                Left = 12,
                Top = 12,
                Width = 890,
                Height = 36,
                Text = "Historique SMS archivé sur le PC. Les messages sont conservés 1 mois puis supprimés automatiquement."
            };

            ListView listView = new ListView
            {
                Left = 12,
                Top = 54,
                Width = 890,
                Height = 270,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            listView.Columns.Add("Date archive", 145);
            listView.Columns.Add("Opérateur", 95);
            listView.Columns.Add("Port", 60);
            listView.Columns.Add("Catégorie", 115);
            listView.Columns.Add("Expéditeur / détails", 190);
            listView.Columns.Add("Message", 270);

            TextBox details = new TextBox
            {
                Left = 12,
                Top = 334,
                Width = 890,
                Height = 170,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };

            Button readMobilisButton = new Button
            {
                Text = "Lire SIM Mobilis",
                Left = 12,
                Top = 518,
                Width = 160,
                Height = 30,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            Button readOoredooButton = new Button
            {
                Text = "Lire SIM Ooredoo",
                Left = 182,
                Top = 518,
                Width = 160,
                Height = 30,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            Button refreshButton = new Button
            {
                Text = "Actualiser",
                Left = 352,
                Top = 518,
                Width = 95,
                Height = 30,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            Button creditButton = new Button
            {
                Text = "Crédits reçus",
                Left = 457,
                Top = 518,
                Width = 145,
                Height = 30,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            Button otherButton = new Button
            {
                Text = "Autres SMS",
                Left = 612,
                Top = 518,
                Width = 105,
                Height = 30,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left
            };

            Button closeButton = new Button
            {
                Text = "Fermer",
                Left = 807,
                Top = 518,
                Width = 95,
                Height = 30,
                DialogResult = DialogResult.OK,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };

            // Null shows every category. The two filter buttons set it, and reading from a SIM
            // resets it to null.
            string categoryFilter = null;

            // Reloads from the store on every call, newest first, skipping rows whose category
            // differs from the filter ignoring case. Tag keeps the record for the details view,
            // and line breaks in the body become spaces so the column stays single-line.
            void RefreshList()
            {
                listView.Items.Clear();
                List<ArchivedSmsMessage> records = SmsArchiveStore.LoadRetained();

                foreach (ArchivedSmsMessage record in records.OrderByDescending(item => item.ArchivedAt))
                {
                    string category = record.Category;
                    if (!string.IsNullOrWhiteSpace(categoryFilter) && !string.Equals(category, categoryFilter, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    ListViewItem item = new ListViewItem(record.ArchivedAt.ToString("dd/MM/yyyy HH:mm:ss"));
                    item.Tag = record;
                    item.SubItems.Add(record.Operator);
                    item.SubItems.Add(record.PortName);
                    item.SubItems.Add(category);
                    item.SubItems.Add(string.IsNullOrWhiteSpace(record.Header) ? "-" : record.Header);
                    item.SubItems.Add(record.Body.Replace("\r", " ").Replace("\n", " "));
                    listView.Items.Add(item);
                }

                // The empty-list message differs depending on whether a filter is active.
                details.Text = listView.Items.Count == 0
                    ? (string.IsNullOrWhiteSpace(categoryFilter)
                        ? "Aucun SMS archivé pour le moment."
                        : $"Aucun SMS trouvé pour: {categoryFilter}")
                    : "Sélectionne un SMS pour voir le texte complet.";
            }

            // Disables every action button except Close while reading, and the finally block
            // re-enables them even on failure. The operator's configured port is selected in the
            // main combo and probed with AT. The SIM is then read into the archive and the
            // returned count of added messages is shown.
            async Task RefreshSmsFromOperatorAsync(string targetOperator)
            {
                categoryFilter = null;
                readMobilisButton.Enabled = false;
                readOoredooButton.Enabled = false;
                refreshButton.Enabled = false;
                creditButton.Enabled = false;
                otherButton.Enabled = false;
                details.Text = targetOperator == "MOBILIS"
                    ? "Lecture des SMS enregistrés sur la carte SIM Mobilis en cours..."
                    : "Lecture des SMS enregistrés sur la carte SIM Ooredoo en cours...";

                try
                {
                    bool settingsPortListed = portComboBox.Items.Contains(SettingsPort);
                    string sourcePort = GetPreferredPortForOperator(targetOperator);
                    if (string.IsNullOrWhiteSpace(sourcePort))
                    {
                        // A blank configured port is reported through the catch below as an error
                        // message rather than opening anything.
                        throw new InvalidOperationException($"Aucun port configuré pour {targetOperator}.");
                    }

                    portComboBox.SelectedItem = sourcePort;
                    if (!await IsModemResponsiveAsync(sourcePort))
                    {
                        throw new InvalidOperationException(
                            $"{targetOperator} modem not responding on {sourcePort}.");
                    }

                    int added = await ReadArchivedSmsFromSimAsync(targetOperator);
                    // The port is reselected only when SettingsPort was listed before the read,
                    // the combo has lost its selection, and the port is still listed.
                    if (settingsPortListed && portComboBox.SelectedItem == null && portComboBox.Items.Contains(sourcePort))
                    {
                        portComboBox.SelectedItem = sourcePort;
                    }

                    RefreshList();
                    details.Text = added > 0
                        ? $"{targetOperator}: {added} nouveau(x) SMS ajouté(s) dans les archives."
                        : $"{targetOperator}: aucun nouveau SMS à ajouter dans les archives.";
                }
                catch (Exception ex)
                {
                    // The list is reloaded even on error, so anything archived before the failure
                    // appears.
                    RefreshList();
                    details.Text = $"Erreur SMS {targetOperator}: {ex.Message}";
                    MessageBox.Show(dialog, ex.Message, $"Lire SMS {targetOperator}", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    readMobilisButton.Enabled = true;
                    readOoredooButton.Enabled = true;
                    refreshButton.Enabled = true;
                    creditButton.Enabled = true;
                    otherButton.Enabled = true;
                }
            }

            // Ignores deselection, which leaves the previous details text in place.
            listView.SelectedIndexChanged += (_, _) =>
            {
                if (listView.SelectedItems.Count == 0 || listView.SelectedItems[0].Tag is not ArchivedSmsMessage record)
                {
                    return;
                }

                details.Text =
                    $"Date: {record.ArchivedAt:dd/MM/yyyy HH:mm:ss}{Environment.NewLine}" +
                    $"Opérateur: {record.Operator}{Environment.NewLine}" +
                    $"Port: {record.PortName}{Environment.NewLine}" +
                    $"Expéditeur: {record.Header}{Environment.NewLine}" +
                    $"Catégorie: {record.Category}{Environment.NewLine}{Environment.NewLine}" +
                    record.Body;
            };

            // Uses the operator currently chosen in the main window's combo.
            refreshButton.Click += async (_, _) =>
            {
                await RefreshSmsFromOperatorAsync(operatorComboBox.Text);
            };
            readMobilisButton.Click += async (_, _) =>
            {
                await RefreshSmsFromOperatorAsync("MOBILIS");
            };
            readOoredooButton.Click += async (_, _) =>
            {
                await RefreshSmsFromOperatorAsync("OOREDOO");
            };
            creditButton.Click += (_, _) =>
            {
                // The literal must equal a stored Category, ignoring case, or the list comes out
                // empty.
                categoryFilter = "Crédit reçu fournisseur";
                RefreshList();
            };
            otherButton.Click += (_, _) =>
            {
                categoryFilter = "Autre";
                RefreshList();
            };

            dialog.Controls.Add(label);
            dialog.Controls.Add(listView);
            dialog.Controls.Add(details);
            dialog.Controls.Add(readMobilisButton);
            dialog.Controls.Add(readOoredooButton);
            dialog.Controls.Add(refreshButton);
            dialog.Controls.Add(creditButton);
            dialog.Controls.Add(otherButton);
            dialog.Controls.Add(closeButton);
            // Pressing Enter closes the dialog.
            dialog.AcceptButton = closeButton;
            // Fills the list before the dialog is shown, so it opens with the archived messages.
            RefreshList();
            dialog.ShowDialog(this);
        }
    }
}
