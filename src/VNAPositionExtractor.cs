/*
 * Drives the application from construction, a periodic timer and the Process Now button, each
 * running ProcessFile then ExtractAllPositions. Both cut the timestamped ROOT messages out of .log
 * files and pass them through ProcessRootSegmentWithDetails to FormatConfigurationHandler.
 * ProcessFile keeps the newest usable position in currentPosition and writes it to the output file
 * only when it changed, while ExtractAllPositions fills the history list. The keyboard hook events
 * and the resend button write currentPosition again unconditionally. A one-second timer only
 * drives the countdown label, and every UI update goes through Invoke behind handle and disposal
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace VNAExtractor
{
    /// <summary>
    /// All controls are created in the constructor and placed by SetupCustomComponents. Afterwards
    /// only their text, size or visibility changes.
    /// </summary>
    public class VNAPositionExtractor : Form
    {
        private readonly Label lblCurrentFile;
        private readonly Button btnProcess;
        private readonly Button btnResendPosition;
        private readonly Button btnToggleLog;
        private readonly Label lblNextCheck;
        private readonly Label lblLatestPosition;
        private readonly Label lblLatestTimestamp;
        private readonly ListView lstAllPositions;
        private readonly Label lblF5Status;
        /// <summary>
        /// Starts false to match the hidden history list and is flipped only by BtnToggleLog_Click.
        /// </summary>
        private bool isLogVisible;
        /// <summary>
        /// The collapsed size is also used as MinimumSize, so the user cannot shrink the window
        /// below it.
        /// </summary>
        private const int CollapsedHeight = 265;
        private const int ExpandedHeight = 450;
        private const int CollapsedWidth = 350;
        private const int ExpandedWidth = 650;
        private readonly System.Windows.Forms.Timer timer;
        private readonly System.Windows.Forms.Timer updateTimer;
        private readonly GlobalKeyboardHook globalKeyboardHook;
        /// <summary>
        /// Runs before the constructor body, so a bad CheckInterval throws before any control
        /// exists. Integer division truncates, e.g. 2500 ms shows as 2 seconds.
        /// </summary>
        private int secondsUntilNextCheck = ConfigurationHandler.CheckInterval / 1000; // Convert to seconds
        /// <summary>
        /// Null at start, so the first successful extraction is always written to the output file.
        /// </summary>
        private string lastWrittenPosition;
        /// <summary>
        /// Set by UpdateLatestPosition and written out again by the hotkey handler and the resend
        /// button.
        /// </summary>
        private string currentPosition;
        private System.ComponentModel.IContainer components;

        public VNAPositionExtractor()
        {
            // Creates the component container first; SetupCustomComponents later replaces the size
            // set here.
            InitializeComponent();
            // Initialize UI elements
            lblCurrentFile = new Label();
            btnProcess = new Button();
            btnResendPosition = new Button();
            btnToggleLog = new Button();
            lblNextCheck = new Label();
            lblLatestPosition = new Label();
            lblLatestTimestamp = new Label();
            lstAllPositions = new ListView();
            lblF5Status = new Label();
            
            // Setup UI layout
            SetupCustomComponents();
            
            // Initialize and start timers
            timer = new System.Windows.Forms.Timer { Interval = ConfigurationHandler.CheckInterval };
            // The interval is read once here, so a changed CheckInterval in the reloaded file
            // alters only the countdown reset, not how often checks run.
            timer.Tick += Timer_Elapsed;
            timer.Start();

            // Both are Windows Forms timers, so their Tick handlers run on the UI thread.
            updateTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            updateTimer.Tick += UpdateTimer_Elapsed;
            updateTimer.Start();
            
            // Initialize and hook up global keyboard events
            globalKeyboardHook = new GlobalKeyboardHook();
            // Both key events share one handler, so either key rewrites the current position.
            globalKeyboardHook.F5Pressed += OnF5Pressed;
            globalKeyboardHook.ArrowDownPressed += OnF5Pressed;
            // The hook starts only after both handlers are attached; OnFormClosing removes it.
            globalKeyboardHook.Hook();
            
            // Do initial extraction
            ProcessFile();
            // This first pass runs before the form is shown. If the handle does not exist yet, the
            // guarded helpers skip their label and list updates, so only currentPosition and the
            // output file reflect it until the next tick or click.
            ExtractAllPositions();
        }

        /// <summary>
        /// Writes currentPosition even when it equals lastWrittenPosition, so it acts as a forced
        /// resend. Nothing happens when no position exists yet or the form has no live handle.
        /// </summary>
        private void OnF5Pressed()
        {
            // Ensure we're on UI thread
            if (IsHandleCreated && !IsDisposed)
            {
                // Invoke runs the delegate on the UI thread and waits. When called from the UI
                // thread, as by the resend button, it runs directly.
                Invoke(new Action(() =>
                {
                    if (!string.IsNullOrWhiteSpace(currentPosition))
                    {
                        try
                        {
                            File.WriteAllText(ConfigurationHandler.OutputFile, currentPosition);
                            // Recording the value stops the next timer pass from writing it again
                            // as a new position.
                            lastWrittenPosition = currentPosition;
                            UpdateStatus($"F5 pressed - Position written: {currentPosition}");
                            
                            // Show visual notification
                            ShowF5Notification();
                        }
                        catch (Exception ex)
                        {
                            UpdateStatus($"Error writing position on F5: {ex.Message}");
                        }
                    }
                }));
            }
        }

        private void ShowF5Notification()
        {
            lblF5Status.Text = "Position written!";
            lblF5Status.Visible = true;
            
            // Create a timer to hide the notification after 2 seconds
            var hideTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            // Each call gets its own timer, which stops and disposes itself on its first tick.
            // Repeated presses start overlapping timers, and the first to fire hides the label.
            hideTimer.Tick += (s, e) => 
            {
                lblF5Status.Visible = false;
                hideTimer.Stop();
                hideTimer.Dispose();
            };
            hideTimer.Start();
        }

        /// <summary>
        /// With 10000 ms the label shows 10 down to 0. The next decrement reaches -1 and resets to
        /// 10, so -1 is never displayed. Timer_Elapsed also resets the count on every check.
        /// </summary>
        private void UpdateTimer_Elapsed(object sender, EventArgs e)
        {
            secondsUntilNextCheck--;
            if (secondsUntilNextCheck < 0)
            {
                secondsUntilNextCheck = ConfigurationHandler.CheckInterval / 1000;
            }
            UpdateNextCheckLabel();
        }

        private void UpdateNextCheckLabel()
        {
            if (IsHandleCreated && !IsDisposed)
            {
                Invoke(new Action(() =>
                {
                    lblNextCheck.Text = $"Next check in: {secondsUntilNextCheck} seconds";
                }));
            }
        }

        /// <summary>
        /// Stops both timers and removes the hook before the base close logic runs, so no tick or
        /// key event reaches a closing form.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stop timers and unhook keyboard
            timer.Stop();
            updateTimer.Stop();
            globalKeyboardHook.Unhook();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Places every control at fixed pixel positions in one column. The history list starts at
        /// y=215 and reaches past the collapsed height, so it starts hidden.
        /// </summary>
        private void SetupCustomComponents()
        {
            // Form setup
            Text = "VNA Position Extractor";
            Size = new System.Drawing.Size(CollapsedWidth, CollapsedHeight);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimumSize = new System.Drawing.Size(CollapsedWidth, CollapsedHeight);

            // Label for current monitoring file
            lblCurrentFile.Location = new System.Drawing.Point(10, 10);
            lblCurrentFile.Size = new System.Drawing.Size(320, 40);
            lblCurrentFile.Text = "Monitoring for changes...";
            lblCurrentFile.AutoSize = true;

            // Process button
            btnProcess.Text = "Process Now";
            btnProcess.Location = new System.Drawing.Point(10, 50);
            btnProcess.Size = new System.Drawing.Size(100, 25);

            // Resend Position button
            btnResendPosition.Text = "Resend Last Pos.";
            btnResendPosition.Location = new System.Drawing.Point(120, 50);
            btnResendPosition.Size = new System.Drawing.Size(120, 25);

            // Label for next check
            lblNextCheck.Location = new System.Drawing.Point(10, 80);
            lblNextCheck.Size = new System.Drawing.Size(200, 23);
            // This placeholder stays until the first countdown tick replaces it one second after
            // start.
            lblNextCheck.Text = "Next check in: 10 seconds";
            lblNextCheck.AutoSize = true;
            
            // Label for F5 status notification
            lblF5Status.Location = new System.Drawing.Point(10, 105);
            lblF5Status.Size = new System.Drawing.Size(200, 23);
            lblF5Status.Text = "Position written!";
            lblF5Status.ForeColor = System.Drawing.Color.Green;
            lblF5Status.Font = new System.Drawing.Font(lblF5Status.Font.FontFamily, 10, System.Drawing.FontStyle.Bold);
            lblF5Status.AutoSize = true;
            // Stays hidden until ShowF5Notification reveals it for two seconds.
            lblF5Status.Visible = false;

            // Label for latest position
            lblLatestPosition.Location = new System.Drawing.Point(10, 130);
            lblLatestPosition.Size = new System.Drawing.Size(320, 23);
            lblLatestPosition.Text = "Latest Position: -";
            lblLatestPosition.Font = new System.Drawing.Font(lblLatestPosition.Font.FontFamily, 10, System.Drawing.FontStyle.Bold);
            lblLatestPosition.AutoSize = true;

            // Label for latest timestamp
            lblLatestTimestamp.Location = new System.Drawing.Point(10, 155);
            lblLatestTimestamp.Size = new System.Drawing.Size(320, 23);
            lblLatestTimestamp.Text = "Last Updated: -";
            lblLatestTimestamp.AutoSize = true;

            // Toggle log button
            btnToggleLog.Text = "▼ Show Log Extractions";
            btnToggleLog.Location = new System.Drawing.Point(10, 185);
            btnToggleLog.Size = new System.Drawing.Size(180, 25);

            // ListView for all positions
            lstAllPositions.Location = new System.Drawing.Point(10, 215);
            // The column widths sum to 655 pixels, wider than this 620-pixel list.
            lstAllPositions.Size = new System.Drawing.Size(620, 225);
            lstAllPositions.View = View.Details;
            lstAllPositions.FullRowSelect = true;
            lstAllPositions.GridLines = true;
            lstAllPositions.Columns.Add("Timestamp", 120);
            lstAllPositions.Columns.Add("Position", 110);
            lstAllPositions.Columns.Add("Format", 60);
            lstAllPositions.Columns.Add("DDS Type", 85);
            lstAllPositions.Columns.Add("Source Values", 280);
            lstAllPositions.Visible = false;
            
            // Add controls to form
            Controls.AddRange(new Control[] { 
                lblCurrentFile, 
                btnProcess,
                btnResendPosition,
                lblNextCheck, 
                lblF5Status,
                lblLatestPosition,
                lblLatestTimestamp, 
                btnToggleLog, 
                lstAllPositions
            });

            // Hook up event handlers
            btnProcess.Click += BtnProcess_Click;
            btnResendPosition.Click += BtnResendPosition_Click;
            btnToggleLog.Click += BtnToggleLog_Click;
        }

        /// <summary>
        /// Rebuilds the history list from only the newest .log file by write time. It adds one row
        /// per message that has a parseable timestamp and yields a non-empty position, newest
        /// first. FindNewestLogFile posts its own status, so when this runs after ProcessFile the
        /// visible status ends as "Monitoring file".
        /// </summary>
        private void ExtractAllPositions()
        {
            try
            {
                var allContent = File.ReadAllText(FindNewestLogFile());
                // Singleline lets the lazy .*? cross line breaks while stopping at the first
                // closing ROOT tag, so each message is one match. The whole match, prefix
                // included, is kept. The stable descending sort keeps file order among equal
                // timestamps.
                var rootSegments = Regex.Matches(allContent, @"Data received: START>><\?xml[^>]+\?><ROOT>(.*?)</ROOT>", RegexOptions.Singleline)
                    .Cast<Match>()
                    .Select(m => (Content: m.Value, Timestamp: ExtractTimestamp(m.Value)))
                    .Where(x => x.Timestamp != null)
                    .OrderByDescending(x => x.Timestamp)
                    .ToList();

                if (IsHandleCreated && !IsDisposed)
                {
                    Invoke(new Action(() =>
                    {
                        // BeginUpdate stops repainting while the list is cleared and refilled.
                        lstAllPositions.BeginUpdate();
                        lstAllPositions.Items.Clear();
                        foreach (var (content, timestamp) in rootSegments)
                        {
                            var result = ProcessRootSegmentWithDetails(content);
                            if (!string.IsNullOrWhiteSpace(result.Result))
                            {
                                var item = new ListViewItem(new[] { 
                                    timestamp?.ToString("yyyy-MM-dd HH:mm:ss") ?? "",
                                    result.Result,
                                    result.FmtType,
                                    result.DdsType,
                                    result.SourceValues
                                });
                                lstAllPositions.Items.Add(item);
                            }
                        }
                        lstAllPositions.EndUpdate();
                    }));
                }
            }
            catch (Exception ex)
            {
                // A missing folder, a missing .log file or a read error ends here, shows only in
                // the status label and leaves the previous rows in place.
                UpdateStatus($"Error extracting all positions: {ex.Message}");
            }
        }

        /// <summary>
        /// The position is stored before any UI work, so the hotkey can resend it even when the
        /// labels were not updated. The time shown is the local time of this call, not the
        /// message's ServerTime.
        /// </summary>
        private void UpdateLatestPosition(string position)
        {
            // Save current position
            currentPosition = position;
            
            if (IsHandleCreated && !IsDisposed)
            {
                Invoke(new Action(() =>
                {
                    lblLatestPosition.Text = $"Latest Position: {position}";
                    lblLatestTimestamp.Text = $"Last Updated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
                    
                    // Force the UI to update
                    lblLatestPosition.Refresh();
                    lblLatestTimestamp.Refresh();
                }));
            }
        }

        /// <summary>
        /// Resets the countdown so the label restarts from the full interval with each check, then
        /// runs the same pass as the Process Now button.
        /// </summary>
        private void Timer_Elapsed(object sender, EventArgs e)
        {
            try
            {
                secondsUntilNextCheck = ConfigurationHandler.CheckInterval / 1000;
                ProcessFile();
                ExtractAllPositions();
            }
            catch (ObjectDisposedException)
            {
                // Timer has been disposed, stop it
                timer.Stop();
                updateTimer.Stop();
            }
        }

        /// <summary>
        /// Searches only the top level of the folder for .log files and picks the one with the
        /// latest last-write time. It throws when the folder or any .log file is missing; the
        /// caller turns this into status text.
        /// </summary>
        private string FindNewestLogFile()
        {
            var directory = ConfigurationHandler.SearchDirectory;
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException($"Directory not found: {directory}");

            var files = Directory.GetFiles(directory, "*.log")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            if (files.Count == 0)
                throw new FileNotFoundException("No .log files found.");

            var newestFile = files[0];
            UpdateStatus($"Monitoring file: {newestFile.Name}");
            return newestFile.FullName;
        }

        /// <summary>
        /// All status messages share this one label, so each call replaces the previous text. Calls
        /// made before the handle exists are dropped.
        /// </summary>
        private void UpdateStatus(string message)
        {
            // Ensure we're on the UI thread
            if (IsHandleCreated && !IsDisposed)
            {
                Invoke(new Action(() =>
                {
                    lblCurrentFile.Text = message;
                }));
            }
        }

        private void BtnProcess_Click(object sender, EventArgs e)
        {
            ProcessFile();
            ExtractAllPositions();
        }

        /// <summary>
        /// Reuses the hotkey handler, so a click writes currentPosition unconditionally.
        /// </summary>
        private void BtnResendPosition_Click(object sender, EventArgs e)
        {
            OnF5Pressed();
        }

        /// <summary>
        /// Switches between the two layouts by resizing the form and widening or narrowing the
        /// three text labels. The label heights stay as they are.
        /// </summary>
        private void BtnToggleLog_Click(object sender, EventArgs e)
        {
            isLogVisible = !isLogVisible;
            if (isLogVisible)
            {
                btnToggleLog.Text = "▲ Hide Log Extractions";
                lstAllPositions.Visible = true;
                Width = ExpandedWidth;
                Height = ExpandedHeight;
                // Make controls wider when expanded
                lblCurrentFile.Size = new System.Drawing.Size(620, lblCurrentFile.Height);
                lblLatestPosition.Size = new System.Drawing.Size(620, lblLatestPosition.Height);
                lblLatestTimestamp.Size = new System.Drawing.Size(620, lblLatestTimestamp.Height);
            }
            else
            {
                btnToggleLog.Text = "▼ Show Log Extractions";
                lstAllPositions.Visible = false;
                Width = CollapsedWidth;
                Height = CollapsedHeight;
                // Restore original control widths
                lblCurrentFile.Size = new System.Drawing.Size(320, lblCurrentFile.Height);
                lblLatestPosition.Size = new System.Drawing.Size(320, lblLatestPosition.Height);
                lblLatestTimestamp.Size = new System.Drawing.Size(320, lblLatestTimestamp.Height);
            }
        }

        /// <summary>
        /// Scans .log files newest first and tries only the newest timestamped message in each. The
        /// first file whose newest message yields a non-empty position wins, and older messages in
        /// that file are never tried. E.g. if the newest file's latest message has no DataOut
        /// element, the latest message of the next-newest file is used. The result always updates
        /// the labels but is written only when it differs from lastWrittenPosition.
        /// </summary>
        private void ProcessFile()
        {
            try
            {
                var directory = ConfigurationHandler.SearchDirectory;

                // There is no separate folder check here; Directory.GetFiles throws
                // DirectoryNotFoundException, which the outer catch shows as status.
                var files = Directory.GetFiles(directory, "*.log")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTime)
                    .ToList();

                if (files.Count == 0)
                    throw new FileNotFoundException("No .log files found.");

                // Find the first file that has a valid extraction
                string bestResult = null;
                string bestFile = null;

                foreach (var file in files)
                {
                    var allContent = File.ReadAllText(file.FullName);
                    // Uses the same message pattern and ordering as ExtractAllPositions. Each file
                    // is read in full even though only its newest message is used.
                    var rootSegments = Regex.Matches(allContent, @"Data received: START>><\?xml[^>]+\?><ROOT>(.*?)</ROOT>", RegexOptions.Singleline)
                        .Cast<Match>()
                        .Select(m => (Content: m.Value, Timestamp: ExtractTimestamp(m.Value)))
                        .Where(x => x.Timestamp != null)
                        .OrderByDescending(x => x.Timestamp)
                        .ToList();

                    if (rootSegments.Count > 0)
                    {
                        var result = ProcessRootSegmentWithDetails(rootSegments[0].Content);
                        if (!string.IsNullOrWhiteSpace(result.Result))
                        {
                            bestResult = result.Result;
                            bestFile = file.Name;
                            // Update status with the actual file being monitored
                            UpdateStatus($"Monitoring file: {bestFile}");
                            break;
                        }
                    }
                }

                // Reaches the outer catch, which shows the message; currentPosition keeps its
                // previous value in this case.
                if (string.IsNullOrWhiteSpace(bestResult))
                    throw new Exception("No values could be extracted from any log files.");

                UpdateLatestPosition(bestResult);

                // Ordinal string comparison. An unchanged value is not rewritten, so the output
                // file changes only on new positions or on resends.
                if (bestResult != lastWrittenPosition)
                {
                    try
                    {
                        File.WriteAllText(ConfigurationHandler.OutputFile, bestResult);
                        lastWrittenPosition = bestResult;
                        UpdateStatus($"Updated with new value: {bestResult} (from {bestFile})");
                    }
                    catch (Exception ex)
                    {
                        UpdateStatus($"Error writing to file: {ex.Message}");
                    }
                }
                else
                {
                    UpdateStatus($"Position unchanged: {bestResult} (from {bestFile})");
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the first ServerDate and ServerTime attributes anywhere in the message and parses
        /// them exactly as day.month.year hour:minute:second with the invariant culture. Every part
        /// needs two digits, except a four-digit year. A missing attribute or any other layout
        /// returns null, and both callers then ignore the message. The result has
        /// DateTimeKind.Unspecified and is only compared with other messages' times.
        /// </summary>
        private static DateTime? ExtractTimestamp(string content)
        {
            // Extract the ServerDateTime from the SETEVT element
            var serverDateMatch = Regex.Match(content, @"ServerDate=""([^""]+)""");
            var serverTimeMatch = Regex.Match(content, @"ServerTime=""([^""]+)""");

            if (serverDateMatch.Success && serverTimeMatch.Success)
            {
                string datePart = serverDateMatch.Groups[1].Value; // Expected format: DD.MM.YYYY
                string timePart = serverTimeMatch.Groups[1].Value; // Expected format: HH:mm:ss

                if (DateTime.TryParseExact(
                    $"{datePart} {timePart}",
                    "dd.MM.yyyy HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var dateTime))
                {
                    return dateTime;
                }
            }

            return null;
        }

        /// <summary>
        /// Narrows the message to its first DataOut element, which must carry at least one
        /// attribute to match. It then records the dds attribute and FMT type before delegating
        /// value extraction. Without a DataOut element every field stays empty, which callers treat
        /// as no position.
        /// </summary>
        private static ExtractionResult ProcessRootSegmentWithDetails(string rootSegment)
        {
            var result = new ExtractionResult { 
                Result = string.Empty,
                FmtType = string.Empty,
                DdsType = string.Empty,
                SourceValues = string.Empty
            };
            var dataOutMatch = Regex.Match(rootSegment, @"<DataOut[^>]+>(.*?)</DataOut>", RegexOptions.Singleline);
            if (!dataOutMatch.Success)
                return result;

            var dataOutContent = dataOutMatch.Value;

            // Extract DDS type
            var ddsMatch = Regex.Match(dataOutContent, @"dds=""([^""]+)""");
            // Uses the first dds attribute. A missing one leaves DdsType empty, which skips
            // variant selection later.
            result.DdsType = ddsMatch.Success ? ddsMatch.Groups[1].Value : string.Empty;

            // Check for FMT types in priority order
            var formatTypes = new[] { "FMT08", "FMT01", "FMT02", "FMT93" };
            foreach (var formatType in formatTypes)
            {
                if (dataOutContent.Contains($"<{formatType}"))
                {
                    result.FmtType = formatType;
                    break;
                }
            }

            // Extract values based on format type
            ExtractBasedOnFormat(dataOutContent, result);
            return result;
        }

        /// <summary>
        /// Copies back only Result and SourceValues; the FmtType and DdsType set by the caller are
        /// kept.
        /// </summary>
        private static void ExtractBasedOnFormat(string content, ExtractionResult result)
        {
            var extractionResult = FormatConfigurationHandler.ExtractBasedOnFormat(content, result.FmtType, result.DdsType);
            result.Result = extractionResult.Result;
            result.SourceValues = extractionResult.SourceValues;
        }

        /// <summary>
        /// Disposes the container created in InitializeComponent, then lets the base form release
        /// its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Text = "Form1";
        }
    }

    /// <summary>
    /// Holds one message's outcome: Result is the position string and SourceValues the raw element
    /// texts behind it, both shown in the history list.
    /// </summary>
    public class ExtractionResult
    {
        public string Result { get; set; } = string.Empty;
        public string FmtType { get; set; } = string.Empty;
        public string DdsType { get; set; } = string.Empty;
        public string SourceValues { get; set; } = string.Empty;
    }
        /// <summary>
        /// Picks a prefix from the text of the element named by Field. Keys are tested in the
        /// dictionary's enumeration order, and the first one contained in that text, ignoring case,
        /// supplies the prefix.
        /// </summary>
        public class ConditionalPrefix
    {
        public string Field { get; init; } = string.Empty;
        public Dictionary<string, string> ValuePrefixMap { get; init; } = new();
    }

    /// <summary>
    /// Bound from the FormatDefinitions section, one per FMT type. A Variants entry keyed by dds
    /// type replaces the whole definition rather than merging with it, so a variant must list its
    /// own Prefix, Fields and CharsToRemove.
    /// </summary>
    public class FormatDefinition
    {
        public string Prefix { get; init; } = string.Empty;
        public ConditionalPrefix? ConditionalPrefixes { get; init; }
        /// <summary>
        /// Element names read in this order and concatenated; missing or empty ones are skipped.
        /// </summary>
        public List<string> Fields { get; init; } = new();
        /// <summary>
        /// These are substrings, not single characters, and they are removed in list order.
        /// </summary>
        public List<string> CharsToRemove { get; init; } = new();
        public Dictionary<string, FormatDefinition>? Variants { get; init; }
    }
}
