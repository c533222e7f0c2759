using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace VNAExtractor
{
    public partial class Form1 : Form
    {
        private int secondsUntilNextCheck = ConfigurationHandler.CheckInterval / 1000;
        private readonly Label lblCurrentFile;
        private readonly Button btnProcess;
        private readonly Button btnResendPosition;
        private readonly Button btnToggleLog;
        private readonly Label lblNextCheck;
        private readonly Label lblLatestPosition;
        private readonly Label lblPrefixName;
        private readonly Label lblFormattedPosition;
        private readonly Label lblLatestTimestamp;
        private readonly ListView lstAllPositions;
        private readonly Label lblF5Status;
        private readonly GroupBox grpInfo;
        private readonly GroupBox grpPosition;
        private bool isLogVisible = false;
        private const int ExpandedWidth = 800; // New width when log is visible

        private readonly System.Windows.Forms.Timer timer;
        private readonly System.Windows.Forms.Timer updateTimer;
        private readonly GlobalKeyboardHook globalKeyboardHook;
        private string lastWrittenPosition;
        private string currentPosition;
        private string lastSavedPosition; // Track the last saved position for buffer transformations

        public Form1()
        {
            InitializeComponent();

            try
            {
                using var iconStream = new FileStream("forklift_macos_bigsur_icon_190157.ico", FileMode.Open);
                this.Icon = new Icon(iconStream);
            }
            catch { }

            lblCurrentFile = new Label();
            btnProcess = new Button();
            btnResendPosition = new Button();
            btnToggleLog = new Button();
            lblNextCheck = new Label();
            lblLatestPosition = new Label();
            lblPrefixName = new Label();
            lblFormattedPosition = new Label();
            lblLatestTimestamp = new Label();
            lstAllPositions = new ListView();
            lblF5Status = new Label();
            grpInfo = new GroupBox();
            grpPosition = new GroupBox();

            SetupCustomComponents();

            timer = new System.Windows.Forms.Timer { Interval = ConfigurationHandler.CheckInterval };
            timer.Tick += Timer_Elapsed;
            timer.Start();

            updateTimer = new System.Windows.Forms.Timer { Interval = 1000 }; // Update every second
            updateTimer.Tick += UpdateTimer_Elapsed;
            updateTimer.Start();

            globalKeyboardHook = new GlobalKeyboardHook();
            globalKeyboardHook.F5Pressed += OnF5Pressed;
            globalKeyboardHook.ArrowDownPressed += OnF5Pressed;
            globalKeyboardHook.Hook();

            ProcessFile();
            ExtractAllPositions();
        }

        private void OnF5Pressed()
        {
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.Invoke(new Action(() =>
                {
                    if (!string.IsNullOrWhiteSpace(currentPosition))
                    {
                        try
                        {
                            File.WriteAllText(ConfigurationHandler.OutputFile, currentPosition);
                            lastWrittenPosition = currentPosition;
                            lastSavedPosition = currentPosition;
                            UpdateStatus("F5 pressed - Position written: " + currentPosition);
                            ShowF5Notification();
                        }
                        catch (Exception ex)
                        {
                            UpdateStatus("Error writing position on F5: " + ex.Message);
                        }
                    }
                }));
            }
        }

        private void ShowF5Notification()
        {
            lblF5Status.Text = "Position written!";
            lblF5Status.Visible = true;
            
            // Hide notification after 2 seconds
            var hideTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            hideTimer.Tick += (s, e) =>
            {
                lblF5Status.Visible = false;
                hideTimer.Stop();
                hideTimer.Dispose();
            };
            hideTimer.Start();
        }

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
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.Invoke(new Action(() =>
                {
                    lblNextCheck.Text = $"Next check in: {secondsUntilNextCheck} seconds";
                }));
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            timer.Stop();
            updateTimer.Stop();
            globalKeyboardHook.Unhook();
            base.OnFormClosing(e);
        }

        private void SetupCustomComponents()
        {
            this.Text = "VNA Extractor v1.9";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            TopMost = true;

            // Info Group
            grpInfo.Location = new Point(10, 5);
            grpInfo.Size = new Size(280, 70);
            grpInfo.Text = ""; // Remove group border text
            grpInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            grpInfo.Visible = true;

            lblCurrentFile.Location = new Point(10, 12);
            lblCurrentFile.Size = new Size(260, 18);
            lblCurrentFile.Text = "File: -";
            lblCurrentFile.Font = new Font(lblCurrentFile.Font.FontFamily, 8F, FontStyle.Regular);
            lblCurrentFile.AutoSize = false;
            lblCurrentFile.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblCurrentFile.Parent = grpInfo;

            lblLatestTimestamp.Location = new Point(10, 30);
            lblLatestTimestamp.Size = new Size(260, 18);
            lblLatestTimestamp.Text = "Last Updated: -";
            lblLatestTimestamp.Font = new Font(lblLatestTimestamp.Font.FontFamily, 8F, FontStyle.Regular);
            lblLatestTimestamp.AutoSize = false;
            lblLatestTimestamp.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblLatestTimestamp.Parent = grpInfo;

            lblNextCheck.Location = new Point(10, 48);
            lblNextCheck.Size = new Size(260, 18);
            lblNextCheck.Text = "Next check in: 10 seconds";
            lblNextCheck.Font = new Font(lblNextCheck.Font.FontFamily, 8F, FontStyle.Regular);
            lblNextCheck.AutoSize = false;
            lblNextCheck.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblNextCheck.Parent = grpInfo;

            // Resend Last Position Button
            btnResendPosition.Text = "Resend Last Position";
            btnResendPosition.Location = new Point(10, 80);
            btnResendPosition.Size = new Size(280, 80);
            btnResendPosition.Font = new Font(btnResendPosition.Font.FontFamily, 12F, FontStyle.Bold);
            btnResendPosition.BackColor = Color.LightGray;
            btnResendPosition.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnResendPosition.Visible = true;

            // F5 Status Label (shows "Position written!" when F5 is pressed)
            lblF5Status.Location = new Point(10, 165);
            lblF5Status.Size = new Size(280, 15);
            lblF5Status.Text = "Position written!";
            lblF5Status.ForeColor = Color.Green;
            lblF5Status.Font = new Font(lblF5Status.Font.FontFamily, 7F, FontStyle.Regular);
            lblF5Status.TextAlign = ContentAlignment.MiddleCenter;
            lblF5Status.AutoSize = false;
            lblF5Status.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblF5Status.Visible = false;

            // Position Group under Resend Last Position button
            grpPosition.Location = new Point(10, 180);
            grpPosition.Size = new Size(280, 110);
            grpPosition.Text = ""; // Remove group border text
            grpPosition.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            grpPosition.Visible = true;

            lblLatestPosition.Location = new Point(10, 15);
            lblLatestPosition.Size = new Size(260, 20);
            lblLatestPosition.Text = "Latest Position";
            lblLatestPosition.Font = new Font(lblLatestPosition.Font.FontFamily, 9F, FontStyle.Regular);
            lblLatestPosition.TextAlign = ContentAlignment.MiddleCenter;
            lblLatestPosition.AutoSize = false;
            lblLatestPosition.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblLatestPosition.Parent = grpPosition;

            lblPrefixName.Location = new Point(10, 38);
            lblPrefixName.Size = new Size(260, 28);
            lblPrefixName.Text = "-";
            lblPrefixName.Font = new Font(lblPrefixName.Font.FontFamily, 14F, FontStyle.Bold);
            lblPrefixName.TextAlign = ContentAlignment.MiddleCenter;
            lblPrefixName.AutoSize = false;
            lblPrefixName.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblPrefixName.Parent = grpPosition;

            lblFormattedPosition.Location = new Point(10, 68);
            lblFormattedPosition.Size = new Size(260, 32);
            lblFormattedPosition.Text = "-";
            lblFormattedPosition.Font = new Font(lblFormattedPosition.Font.FontFamily, 14F, FontStyle.Bold);
            lblFormattedPosition.TextAlign = ContentAlignment.MiddleCenter;
            lblFormattedPosition.AutoSize = false;
            lblFormattedPosition.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblFormattedPosition.Parent = grpPosition;

            // Toggle Log Button
            btnToggleLog.Text = "▼ Show Log";
            btnToggleLog.Location = new Point(10, 300);
            btnToggleLog.Size = new Size(100, 25);
            btnToggleLog.Visible = true;

            // Process Now button
            btnProcess.Text = "Process Now";
            btnProcess.Location = new Point(150, 300);
            btnProcess.Size = new Size(120, 25);
            btnProcess.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnProcess.Visible = true;

            // List View
            lstAllPositions.Location = new Point(10, 335);
            lstAllPositions.Size = new Size(280, 185);
            lstAllPositions.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lstAllPositions.View = View.Details;
            lstAllPositions.FullRowSelect = true;
            lstAllPositions.GridLines = true;
            
            lstAllPositions.Columns.Add("Timestamp", 120);
            lstAllPositions.Columns.Add("Position", 110);
            lstAllPositions.Columns.Add("Format", 60);
            lstAllPositions.Columns.Add("DDS Type", 85);
            lstAllPositions.Columns.Add("Source Values", 280);
            
            lstAllPositions.Visible = false; // Hide by default

            Controls.AddRange(new Control[] { 
                grpInfo, 
                btnResendPosition,
                lblF5Status,
                grpPosition,
                btnToggleLog,
                btnProcess, 
                lstAllPositions 
            });
            
            btnProcess.Click += BtnProcess_Click;
            btnResendPosition.Click += BtnResendPosition_Click;
            btnToggleLog.Click += BtnToggleLog_Click;

            int initialWidth = 300; // Compact initial width
            int initialHeight = btnProcess.Location.Y + btnProcess.Height + 10;
            ClientSize = new Size(initialWidth, initialHeight);
            MinimumSize = new Size(Width, Height);

            // Position window at bottom right corner of screen
            PositionWindowBottomRight();
        }

        private void PositionWindowBottomRight()
        {
            Rectangle screen = Screen.FromControl(this).WorkingArea;
            Left = screen.Right - Width;
            Top = screen.Bottom - Height;
        }

        private void ExtractAllPositions()
        {
            try
            {
                string content = File.ReadAllText(FindNewestLogFile());
                var rootSegments = Regex.Matches(content, @"Data received: START>><\?xml[^>]+\?><ROOT>(.*?)</ROOT>", RegexOptions.Singleline)
                    .Cast<Match>()
                    .Select(m => new { Content = m.Value, Timestamp = ExtractTimestamp(m.Value) })
                    .Where(x => x.Timestamp.HasValue)
                    .OrderByDescending(x => x.Timestamp)
                    .ToList();

                if (this.IsHandleCreated && !this.IsDisposed)
                {
                    this.Invoke(new Action(() =>
                    {
                        lstAllPositions.BeginUpdate();
                        lstAllPositions.Items.Clear();

                        foreach (var segment in rootSegments)
                        {
                            var result = ProcessRootSegmentWithDetails(segment.Content, null);
                            if (!string.IsNullOrWhiteSpace(result.Result))
                            {
                                var item = new ListViewItem(new[] { 
                                    segment.Timestamp?.ToString("yyyy-MM-dd HH:mm:ss") ?? "",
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
                UpdateStatus("Error extracting all positions: " + ex.Message);
            }
        }

        private void UpdateLatestPosition(string position)
        {
            currentPosition = position;
            
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.Invoke(new Action(() =>
                {
                    var (prefix, color) = FormatConfigurationHandler.GetPrefixDisplayInfo(position);
                    lblPrefixName.Text = prefix;
                    lblPrefixName.ForeColor = color;
                    
                    string formattedPosition = FormatConfigurationHandler.FormatPositionForDisplay(position);
                    lblFormattedPosition.Text = formattedPosition;

                    // Update the timestamp
                    lblLatestTimestamp.Text = $"Last Updated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

                    lblPrefixName.Refresh();
                    lblFormattedPosition.Refresh();
                    lblLatestTimestamp.Refresh();
                }));
            }
        }

        private void Timer_Elapsed(object sender, EventArgs e)
        {
            try
            {
                // Reset counter when timer triggers
                secondsUntilNextCheck = ConfigurationHandler.CheckInterval / 1000;
                
                ProcessFile();
                ExtractAllPositions();
            }
            catch (ObjectDisposedException)
            {
                timer.Stop();
                updateTimer.Stop();
            }
        }

        private string FindNewestLogFile()
        {
            if (!Directory.Exists(ConfigurationHandler.SearchDirectory))
                throw new DirectoryNotFoundException($"Directory not found: {ConfigurationHandler.SearchDirectory}");

            var logFiles = Directory.GetFiles(ConfigurationHandler.SearchDirectory, "*.log")
                                   .Select(f => new FileInfo(f))
                                   .OrderByDescending(f => f.LastWriteTime)
                                   .ToList();

            if (logFiles.Count == 0)
                throw new FileNotFoundException("No .log files found.");

            var newestFile = logFiles[0];
            UpdateStatus($"Monitoring file: {newestFile.Name}");
            return newestFile.FullName;
        }

        private void UpdateStatus(string message)
        {
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.Invoke(new Action(() =>
                {
                    lblCurrentFile.Text = $"File: {message.Replace("Monitoring file: ", "")}";
                }));
            }
        }

        private void BtnProcess_Click(object sender, EventArgs e)
        {
            ProcessFile();
            ExtractAllPositions();
        }

        private void BtnResendPosition_Click(object sender, EventArgs e)
        {
            OnF5Pressed();
        }

        private void BtnToggleLog_Click(object sender, EventArgs e)
        {
            isLogVisible = !isLogVisible;
            
            if (isLogVisible)
            {
                // Show log - expand width and height
                btnToggleLog.Text = "▲ Hide Log";
                lstAllPositions.Visible = true;
                
                // Keep bottom right position fixed
                int rightEdge = Left + Width;
                int bottomEdge = Top + Height;
                
                // Expand width and set new height
                Width = ExpandedWidth;
                lstAllPositions.Size = new Size(760, 185);
                Height = lstAllPositions.Location.Y + lstAllPositions.Height + 45;
                
                // Position at bottom right
                Left = rightEdge - Width;
                Top = bottomEdge - Height;
                
                // Adjust column widths
                foreach (ColumnHeader column in lstAllPositions.Columns)
                {
                    column.Width = -2; // AutoSize to header
                }
            }
            else
            {
                // Hide log - restore original size
                btnToggleLog.Text = "▼ Show Log";
                lstAllPositions.Visible = false;
                
                int originalWidth = 300; // Match initial width
                int originalHeight = btnProcess.Location.Y + btnProcess.Height + 10;
                
                ClientSize = new Size(originalWidth, originalHeight);
                lstAllPositions.Size = new Size(grpInfo.Width, 185);
                
                // Reposition to bottom right
                var screen = Screen.FromControl(this).WorkingArea;
                Left = screen.Right - Width;
                Top = screen.Bottom - Height;
            }
        }

        private void ProcessFile()
        {
            try
            {
                var logFiles = Directory.GetFiles(ConfigurationHandler.SearchDirectory, "*.log")
                                       .Select(f => new FileInfo(f))
                                       .OrderByDescending(f => f.LastWriteTime)
                                       .ToList();

                if (logFiles.Count == 0)
                    throw new FileNotFoundException("No .log files found.");

                // Process newest file with segment-by-segment evaluation
                string content = File.ReadAllText(logFiles[0].FullName);
                var rootSegments = Regex.Matches(content, @"Data received: START>><\?xml[^>]+\?><ROOT>(.*?)</ROOT>", RegexOptions.Singleline)
                    .Cast<Match>()
                    .Select(m => new { Content = m.Value, Timestamp = ExtractTimestamp(m.Value) })
                    .Where(x => x.Timestamp.HasValue)
                    .OrderByDescending(x => x.Timestamp)
                    .ToList();

                string? extractedValues = null;
                string? usedFileName = null;
                
                if (rootSegments.Count > 0)
                {
                    // For buffer detection, find first valid position as reference
                    if (string.IsNullOrWhiteSpace(lastSavedPosition))
                    {
                        lastSavedPosition = FindReferencePosition(logFiles, rootSegments, logFiles[0].FullName);
                    }

                    // Evaluate segments one by one until we find one with valid Source Values
                    foreach (var rootSegment in rootSegments)
                    {
                        var result = ProcessRootSegmentWithDetails(rootSegment.Content, lastSavedPosition);
                        if (!string.IsNullOrWhiteSpace(result.Result))
                        {
                            extractedValues = FormatConfigurationHandler.ApplyBufferTransformation(result.Result, lastSavedPosition);
                            usedFileName = logFiles[0].Name;
                            UpdateStatus($"Monitoring file: {usedFileName}");
                            break; // Stop at first segment with valid Source Values
                        }
                    }
                }

                if (string.IsNullOrWhiteSpace(extractedValues))
                {
                    // If no values found in newest file, keep the last valid position
                    if (!string.IsNullOrWhiteSpace(currentPosition))
                    {
                        extractedValues = currentPosition;
                        UpdateStatus($"Monitoring file: {logFiles[0].Name} (keeping last valid position)");
                    }
                    else
                    {
                        throw new Exception("No values could be extracted from the newest log file.");
                    }
                }

                UpdateLatestPosition(extractedValues);

                if (extractedValues != lastWrittenPosition)
                {
                    try
                    {
                        File.WriteAllText(ConfigurationHandler.OutputFile, extractedValues);
                        lastWrittenPosition = extractedValues;
                        lastSavedPosition = extractedValues; // Store for next buffer transformation
                        UpdateStatus($"Updated with new value: {extractedValues} (from {usedFileName})");
                    }
                    catch (Exception ex)
                    {
                        UpdateStatus("Error writing to file: " + ex.Message);
                    }
                }
                else
                {
                    UpdateStatus($"Position unchanged: {extractedValues} (from {usedFileName})");
                }
            }
            catch (Exception ex)
            {
                UpdateStatus("Error: " + ex.Message);
            }
        }

        private static DateTime? ExtractTimestamp(string content)
        {
            var serverDateMatch = Regex.Match(content, @"ServerDate=""([^""]+)""");
            var serverTimeMatch = Regex.Match(content, @"ServerTime=""([^""]+)""");

            if (serverDateMatch.Success && serverTimeMatch.Success)
            {
                string dateStr = serverDateMatch.Groups[1].Value;
                string timeStr = serverTimeMatch.Groups[1].Value;
                
                if (DateTime.TryParseExact($"{dateStr} {timeStr}", "dd.MM.yyyy HH:mm:ss", 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    System.Globalization.DateTimeStyles.None, out DateTime timestamp))
                {
                    return timestamp;
                }
            }
            return null;
        }

        private static string? FindReferencePosition<T>(List<FileInfo> logFiles, List<T> newestLogSegments, string newestLogPath) where T : class
        {
            // First, check newest log file for a valid non-buffer position
            for (int i = 1; i < newestLogSegments.Count; i++)
            {
                var rootSegment = newestLogSegments[i];
                var contentProperty = rootSegment.GetType().GetProperty("Content");
                if (contentProperty != null)
                {
                    string? segmentContent = contentProperty.GetValue(rootSegment) as string;
                    if (!string.IsNullOrEmpty(segmentContent))
                    {
                        var result = ProcessRootSegmentWithDetails(segmentContent, null);
                        if (!string.IsNullOrWhiteSpace(result.Result) && !IsBufferPosition(result.Result))
                        {
                            return result.Result;
                        }
                    }
                }
            }

            // If not found in newest file, check older log files
            foreach (var logFile in logFiles)
            {
                if (logFile.FullName == newestLogPath)
                    continue; // Already checked newest file

                try
                {
                    string content = File.ReadAllText(logFile.FullName);
                    var segments = Regex.Matches(content, @"Data received: START>><\?xml[^>]+\?><ROOT>(.*?)</ROOT>", RegexOptions.Singleline)
                        .Cast<Match>()
                        .Select(m => new { Content = m.Value, Timestamp = ExtractTimestamp(m.Value) })
                        .Where(x => x.Timestamp.HasValue)
                        .OrderByDescending(x => x.Timestamp)
                        .ToList();

                    foreach (var segment in segments)
                    {
                        var result = ProcessRootSegmentWithDetails(segment.Content, null);
                        if (!string.IsNullOrWhiteSpace(result.Result) && !IsBufferPosition(result.Result))
                        {
                            return result.Result;
                        }
                    }
                }
                catch
                {
                    continue; // Skip files that can't be read
                }
            }

            return null; // No valid reference position found
        }

        private static bool IsBufferPosition(string position)
        {
            if (string.IsNullOrEmpty(position))
                return false;

            var bufferTranslations = FormatConfigurationHandler.GetBufferTranslations();
            if (bufferTranslations.Count == 0)
                return false;

            var parts = position.Split(';');
            if (parts.Length < 2)
                return false;

            string tbPart = parts[1];
            foreach (var bufferConfig in bufferTranslations)
            {
                if (tbPart.Contains(bufferConfig.Key, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private static ExtractionResult ProcessRootSegmentWithDetails(string rootSegment, string? lastSavedPosition = null)
        {
            var result = new ExtractionResult
            {
                Result = string.Empty,
                FmtType = string.Empty,
                DdsType = string.Empty,
                SourceValues = string.Empty
            };

            var dataOutMatch = Regex.Match(rootSegment, @"<DataOut[^>]+>(.*?)</DataOut>", RegexOptions.Singleline);
            if (!dataOutMatch.Success)
                return result;

            string dataOutContent = dataOutMatch.Value;

            // Extract DDS type from DataOut tag
            var ddsMatch = Regex.Match(dataOutContent, @"dds=""([^""]+)""");
            result.DdsType = ddsMatch.Success ? ddsMatch.Groups[1].Value : string.Empty;

            // Check for each format definition in configuration
            var formatDefinitions = FormatConfigurationHandler.GetFormatDefinitions();
            foreach (var formatKey in formatDefinitions.Keys)
            {
                if (dataOutContent.Contains($"<{formatKey}"))
                {
                    result.FmtType = formatKey;
                    break;
                }
            }

            ExtractBasedOnFormat(dataOutContent, result, lastSavedPosition);
            return result;
        }

        private static void ExtractBasedOnFormat(string content, ExtractionResult result, string? lastSavedPosition = null)
        {
            var formatResult = FormatConfigurationHandler.ExtractBasedOnFormat(content, result.FmtType, result.DdsType, lastSavedPosition);
            result.Result = formatResult.Result;
            result.SourceValues = formatResult.SourceValues;
        }
    }
}
