/*
 * Builds a fixed-size dialog whose read-only three-column grid (row number, item label, current
 * value) describes a live remote connection, and keeps the value column current while the dialog
 * is open. The constructor lays out the rows, records each item's row position in the idx_ fields,
 * fills first values from the RcCore getters, sizes the value column and assembles the panels. On
 * Load the dialog subscribes to RcCore events and asks for video settings. Each handler rewrites
 * one cell found through its stored index and skips the write once the form is disposed. Dispose
 * removes the same handlers, and static helpers turn raw numbers into display text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Com.Jalsarix.KxGui.Helpers;
using Com.Jalsarix.RcCore;
using log4net;

namespace Com.Jalsarix.KxGui.Dialogs
{
    internal class ConnectionInfoDialog : Form
    {
        private readonly RcCore.RcCore _rcCore;
        private readonly DateTime _connectionStartTime;
        private readonly DataGridView _dataGridview;
        /// <summary>
        /// Holds the most recent FPS samples, at most 30, for the running average. The 30 passed
        /// here is only the initial capacity; the bound is enforced in RcCoreFramesPerSecond.
        /// </summary>
        private Queue<int> _fpsQueue = new Queue<int>(30);
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ConnectionInfoDialog));

        /// <summary>
        /// Each idx_ field is the grid row of one item, set in the constructor; -1 means that row
        /// was not created, and handlers test for it before writing.
        /// </summary>
        private int idx_devicename = -1;
        private int idx_ip_address = -1;
        private int idx_port = -1;
        private int idx_data_in = -1;
        private int idx_data_out = -1;
        private int idx_fps = -1;
        private int idx_rendered_fps = -1;
        private int idx_avg_fps = -1;
        private int idx_connect_time = -1;
        private int idx_resolution = -1;
        private int idx_refresh_rate = -1;
        private int idx_subsampling = -1;
        private int idx_proto_version = -1;

        /// <summary>
        /// The host, port and refresh rate are shown as given. Everything else comes from the
        /// RcCore getters at construction and is then updated by events.
        /// </summary>
        public ConnectionInfoDialog(RcCore.RcCore rcCore, string host, int port, DateTime connectionStartTime, int refreshRate)
        {
            _rcCore = rcCore;
            _connectionStartTime = connectionStartTime;

            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            SuspendLayout();

            var dataGridView = new CCDataGridView();
            _dataGridview = dataGridView;
            ((ISupportInitialize) _dataGridview).BeginInit();

            DataGridViewTextBoxColumn column1 = new DataGridViewTextBoxColumn();
            column1.HeaderText = KxGuiResources.ConnectionInfo_Header_Item;
            DataGridViewTextBoxColumn column2 = new DataGridViewTextBoxColumn();
            column2.HeaderText = KxGuiResources.ConnectionInfo_Header_Description;
            DataGridViewTextBoxColumn column3 = new DataGridViewTextBoxColumn();
            column3.HeaderText = KxGuiResources.ConnectionInfo_Header_Data;

            _dataGridview.AllowUserToAddRows = false;
            _dataGridview.AllowUserToDeleteRows = false;
            _dataGridview.AllowUserToResizeColumns = false;
            _dataGridview.AllowUserToResizeRows = false;
            _dataGridview.CellBorderStyle = DataGridViewCellBorderStyle.None;
            _dataGridview.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            _dataGridview.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            _dataGridview.MultiSelect = false;
            _dataGridview.ReadOnly = true;
            _dataGridview.RowHeadersVisible = false;
            _dataGridview.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _dataGridview.StandardTab = true;
            _dataGridview.Columns.AddRange(new DataGridViewColumn[] { column1, column2, column3 });
            _dataGridview.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            // Column 2 is taken out of the grid-wide AllCells sizing so it keeps the width fixed
            // below instead of resizing whenever a value changes.
            _dataGridview.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            foreach (DataGridViewColumn column in _dataGridview.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }

            // Post-increment hands out consecutive row numbers in insertion order, so each idx_
            // field equals that item's position in the list. Afterwards the counter equals the
            // number of real rows.
            int idx_devicename_present = 0;
            var lDataStringList = new List<string>();
            lDataStringList.Insert(idx_devicename = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_DeviceName);
            lDataStringList.Insert(idx_ip_address = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_IP);
            lDataStringList.Insert(idx_port = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_Port);
            lDataStringList.Insert(idx_data_in = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_IN);
            lDataStringList.Insert(idx_data_out = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_OUT);
            lDataStringList.Insert(idx_fps = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_FPS);
            lDataStringList.Insert(idx_avg_fps = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_AVG_FPS);
            lDataStringList.Insert(idx_connect_time = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_ConTime);
            lDataStringList.Insert(idx_resolution = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_Res);
            lDataStringList.Insert(idx_refresh_rate = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_Refresh);
            // The subsampling row exists only when this check passes, which shifts the protocol
            // row down. Without it, the protocol version is at index 10 and the grid has 11 rows;
            // with it, subsampling is at 10, the protocol version at 11, and there are 12 rows.
            if(rcCore.IsEncodingIct4KSupported())
            {
                lDataStringList.Insert(idx_subsampling = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_Subsampling);
            }
            lDataStringList.Insert(idx_proto_version = (idx_devicename_present++), KxGuiResources.ConnectionInfo_Data_ProtoVer);

            var lDataGridRows = new string[lDataStringList.Count][];

            for(int row = 0;row < lDataGridRows.Length;row++)
            {
                lDataGridRows[row] = new string[3];
                // Column 0 shows a 1-based item number, so the row at index 0 reads "1".
                lDataGridRows[row][0] = (row + 1).ToString();
                lDataGridRows[row][1] = lDataStringList[row];
            }

            lDataGridRows[idx_devicename][2] = _rcCore.GetDeviceName();
            lDataGridRows[idx_ip_address][2] = host;
            lDataGridRows[idx_port][2] = port.ToString();
            lDataGridRows[idx_data_in][2] = FormatSpeed(_rcCore.GetIncomingTrafficSpeed());
            lDataGridRows[idx_data_out][2] = FormatSpeed(_rcCore.GetOutgoingTrafficSpeed());
            lDataGridRows[idx_fps][2] = _rcCore.GetFramesPerSecond().ToString();
            // Stays blank until the first FramesPerSecond event gives the average something to
            // show.
            lDataGridRows[idx_avg_fps][2] = "";
            if (idx_rendered_fps != -1)
            {
                lDataGridRows[idx_rendered_fps][2] = FormatRenderedFps(_rcCore.GetRendererType(), _rcCore.GetRenderedFramesPerSecond());
            }
            lDataGridRows[idx_connect_time][2] = FormatElaspedTime(connectionStartTime);
            lDataGridRows[idx_resolution][2] = _rcCore.GetResolution().Width + " x " + _rcCore.GetResolution().Height;
            lDataGridRows[idx_refresh_rate][2] = FormatRefresh(refreshRate);
            if(idx_subsampling != -1)
            {
                lDataGridRows[idx_subsampling][2] = _rcCore.GetActualColorSubsampling().GetDescription();
            }
            lDataGridRows[idx_proto_version][2] = _rcCore.GetProtocolVersion();


            foreach (var row in lDataGridRows)
            {
                _dataGridview.Rows.Add(row);
            }

            // A temporary row holding a wide placeholder text is added so the width measured on
            // the next line fits that text as well as the real values.
            _dataGridview.Rows.Add("1", "1", "[CCCC:CCCC:CCCC:CCCC:CCCC:CCCC:CCCC:CCCC]");
            _dataGridview.Columns[2].Width = _dataGridview.Columns[2].GetPreferredWidth(DataGridViewAutoSizeColumnMode.AllCells, true);
            // The counter equals the count of real rows, so this removes exactly the temporary row
            // just added, which sits at that index.
            _dataGridview.Rows.RemoveAt(idx_devicename_present);

            ((ISupportInitialize)_dataGridview).EndInit();

            _dataGridview.BorderStyle = BorderStyle.FixedSingle;
            _dataGridview.Margin = new Padding();
            _dataGridview.ScrollBars = ScrollBars.None;
            _dataGridview.Dock = DockStyle.Fill;
            _dataGridview.TabIndex = 2;

            // Double-clicking the grid empties the sample queue, so the average restarts from the
            // next FPS event.
            _dataGridview.MouseDoubleClick += (sender, e) => _fpsQueue.Clear();

            // This panel reports a preferred size computed from the grid's columns and rows.
            // Because the grid has no scroll bars, that lets the auto-sizing form grow to show the
            // whole grid.
            Panel dataGridViewPanel = new DataGridViewPanel(_dataGridview);
            dataGridViewPanel.Dock = DockStyle.Fill;
            dataGridViewPanel.AutoSize = true;
            dataGridViewPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            dataGridViewPanel.Padding = new Padding(12, 12, 12, 6);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.AutoSize = true;
            buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonPanel.Padding = new Padding(9, 3, 9, 9);
            buttonPanel.Margin = new Padding(0);
            buttonPanel.SuspendLayout();
            Button btnToCC = new Button();
            btnToCC.Text = KxGuiResources.ConnectionInfo_CopyToClip;
            btnToCC.AutoSize = true;
            btnToCC.Click += BtnCcClick;
            Button btnClose = new Button();
            btnClose.AutoSize = true;
            btnClose.Text = KxGuiResources.Close;
            btnClose.Click += BtnCloseClick;

            buttonPanel.Controls.Add(btnToCC);
            buttonPanel.Controls.Add(btnClose);

            UIUtils.equalizeControls(new Button[] { btnToCC, btnClose });

            buttonPanel.ResumeLayout();

            FlowLayoutPanel mainPanel = new FlowLayoutPanel();
            mainPanel.FlowDirection = FlowDirection.TopDown;
            mainPanel.AutoSize = true;
            mainPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            mainPanel.Margin = new Padding(0);
            mainPanel.SuspendLayout();
            mainPanel.Controls.Add(dataGridViewPanel);
            mainPanel.Controls.Add(buttonPanel);
            // Tab order puts the buttons first and the grid second.
            buttonPanel.TabIndex = 0;
            dataGridViewPanel.TabIndex = 1;
            buttonPanel.Anchor = AnchorStyles.Right;
            mainPanel.ResumeLayout();

            Controls.Add(mainPanel);
            // Escape triggers the Close button, which disposes the form and unsubscribes the
            // handlers.
            CancelButton = btnClose;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = KxGuiResources.ConnectionInfo_Title;
            Padding = new Padding(0);
            ShowInTaskbar = false;
            ResumeLayout(false);

            // Event subscription is done on Load rather than here, and Dispose undoes it.
            Load += ConnectionInfoDialog_Load;
        }

        void ConnectionInfoDialog_Load(object sender, EventArgs e)
        {
            _rcCore.FramesPerSecond += RcCoreFramesPerSecond;
            _rcCore.IncomingTrafficSpeed += RcCoreIncomingTrafficSpeed;
            _rcCore.OutgoingTrafficSpeed += RcCoreOutgoingTrafficSpeed;
            _rcCore.ProtocolVersionChanged += RcCoreProtocolVersionChanged;
            _rcCore.ResolutionChanged += RcCoreResolutionChanged;
            _rcCore.DeviceNameChanged += RcCoreDeviceNameChanged;
            _rcCore.VideoSettingsUpdated += RcCoreVideoSettingsUpdated;
            _rcCore.EncodingActualColorSubsamplingChanged += RcCoreEncodingActualColorSubsamplingChanged;
            _rcCore.RendererTypeChanged += RcCoreRendererTypeChanged;
            _rcCore.RenderedFramesPerSecond += RcCoreRenderedFramesPerSecond;

            CenterToParent();
            // A failure to request settings is only logged, so the dialog still opens with the
            // values set in the constructor.
            try
            {
                _rcCore.RequestVideoSettingsUpdates();
            }
            catch (Exception exception)
            {
                Logger.Warn("Exception trying to request Video Settings Updates", exception);
            }
        }

        /// <summary>
        /// Besides the current FPS, this updates the average and the connection time, so both
        /// refresh only as often as FPS events arrive.
        /// </summary>
        void RcCoreFramesPerSecond(object sender, int frames)
        {
            if (!IsDisposed)
            {
                _dataGridview.Rows[idx_fps].Cells[2].Value = frames.ToString();

                // Keeps a sliding window: with 30 samples queued, the oldest is dropped before the
                // new one is added, so the count stays at 30. For example, samples 20 and 40 give
                // an average of 30 over 2 samples.
                if (_fpsQueue.Count >= 30)
                {
                    _fpsQueue.Dequeue();
                }
                _fpsQueue.Enqueue(frames);

                _dataGridview.Rows[idx_avg_fps].Cells[2].Value = String.Format(KxGuiResources.ConnectionInfo_FPS_in_sec, _fpsQueue.Average(), _fpsQueue.Count);
                _dataGridview.Rows[idx_connect_time].Cells[2].Value = FormatElaspedTime(_connectionStartTime);
            }
        }

        void RcCoreIncomingTrafficSpeed(object sender, int speed)
        {
            if (!IsDisposed)
            {
                _dataGridview.Rows[idx_data_in].Cells[2].Value = FormatSpeed(speed);
            }
        }

        void RcCoreOutgoingTrafficSpeed(object sender, int speed)
        {
            if (!IsDisposed)
            {
                _dataGridview.Rows[idx_data_out].Cells[2].Value = FormatSpeed(speed);
            }
        }

        void RcCoreProtocolVersionChanged(object sender, string protocolVersion)
        {
            if (!IsDisposed)
            {
                _dataGridview.Rows[idx_proto_version].Cells[2].Value = protocolVersion;
            }
        }

        void RcCoreResolutionChanged(object sender, Size resolution)
        {
            if(!IsDisposed)
            {
                _dataGridview.Rows[idx_resolution].Cells[2].Value = resolution.Width + " x " + resolution.Height;
                try
                {
                    // Asks again for video settings after a resolution change. The answer comes
                    // back through VideoSettingsUpdated, which refreshes the refresh-rate row.
                    _rcCore.RequestVideoSettingsUpdates();
                }
                catch (Exception exception)
                {
                    Logger.Warn("Exception trying to request Video Settings Updates", exception);
                }
            }
        }

        void RcCoreDeviceNameChanged(object sender, string deviceName)
        {
            if(!IsDisposed)
            {
                _dataGridview.Rows[idx_devicename].Cells[2].Value = deviceName;
            }
        }

        void RcCoreVideoSettingsUpdated(object sender, VideoSettings videoSettings)
        {
            // When the refresh rate is not reported as supported, the row keeps its previous text.
            if (!IsDisposed && videoSettings.RefreshRate.Supported)
            {
                _dataGridview.Rows[idx_refresh_rate].Cells[2].Value = FormatRefresh(videoSettings.RefreshRate.Value);
            }
        }

        private void RcCoreEncodingActualColorSubsamplingChanged(object sender, RcCoreConstants.ColorSubsampling subsampling)
        {
            if (!IsDisposed && idx_subsampling != -1)
            {
                _dataGridview.Rows[idx_subsampling].Cells[2].Value = subsampling.GetDescription();
            }
        }

        void RcCoreRendererTypeChanged(object sender, string type)
        {
            if (!IsDisposed && idx_rendered_fps != -1)
            {
                // Pairs the new renderer type with the rendered frame rate fetched from RcCore at
                // this moment.
                _dataGridview.Rows[idx_rendered_fps].Cells[2].Value = FormatRenderedFps(type, _rcCore.GetRenderedFramesPerSecond());
            }
        }

        void RcCoreRenderedFramesPerSecond(object sender, int fps)
        {
            if (!IsDisposed && idx_rendered_fps != -1)
            {
                // Pairs the new frame rate with the renderer type fetched from RcCore at this
                // moment.
                _dataGridview.Rows[idx_rendered_fps].Cells[2].Value = FormatRenderedFps(_rcCore.GetRendererType(), fps);
            }
        }

        /// <summary>
        /// Disposing closes the form and, through the override below, detaches every RcCore
        /// handler.
        /// </summary>
        void BtnCloseClick(object sender, EventArgs e)
        {
            Dispose();
        }

        void BtnCcClick(object sender, EventArgs e)
        {
            // Uses the nested grid's override, so the copied text covers every row rather than
            // only the selected one.
            Clipboard.SetDataObject(_dataGridview.GetClipboardContent());
        }

        /// <summary>
        /// Detaches exactly the ten handlers attached in Load, so RcCore stops calling into this
        /// form once it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _rcCore.FramesPerSecond -= RcCoreFramesPerSecond;
                _rcCore.IncomingTrafficSpeed -= RcCoreIncomingTrafficSpeed;
                _rcCore.OutgoingTrafficSpeed -= RcCoreOutgoingTrafficSpeed;
                _rcCore.ProtocolVersionChanged -= RcCoreProtocolVersionChanged;
                _rcCore.ResolutionChanged -= RcCoreResolutionChanged;
                _rcCore.DeviceNameChanged -= RcCoreDeviceNameChanged;
                _rcCore.VideoSettingsUpdated -= RcCoreVideoSettingsUpdated;
                _rcCore.EncodingActualColorSubsamplingChanged -= RcCoreEncodingActualColorSubsamplingChanged;
                _rcCore.RendererTypeChanged -= RcCoreRendererTypeChanged;
                _rcCore.RenderedFramesPerSecond -= RcCoreRenderedFramesPerSecond;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Measures from the local clock. The days part is added only when non-zero, followed by
        /// hours, minutes and seconds, each padded to two digits. For example, 1 day 2 h 3 min 4 s
        /// gives "1", the days text, then "02:03:04", and 5 minutes alone gives "00:05:00".
        /// </summary>
        private static string FormatElaspedTime(DateTime startTime)
        {
            TimeSpan elapsed = DateTime.Now - startTime;
            string result = "";
            if (elapsed.Days != 0)
            {
                result = elapsed.Days + KxGuiResources.ConnectionInfo_days;
            }
            result = result + elapsed.Hours.ToString("00") + ":" + elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00");
            return result;
        }

        private static string FormatSpeed(double count)
        {
            string format;
            // Chooses decimal places so the value shows about three significant digits: 123.4
            // gives "123", 12.34 gives "12.3", 1.234 gives "1.23" and 0.1234 gives "0.123". Zero
            // and negative values take the last format.
            if (count >= 100)
            {
                format = "0";
            }
            else if (count >= 10)
            {
                format = "0.0";
            }
            else if (count >= 1)
            {
                format = "0.00";
            }
            else
            {
                format = "0.000";
            }
            return count.ToString(format);
        }

        /// <summary>
        /// Multiplies the byte count by 8 to get bits, then scales by 1024 steps. For example,
        /// 200000 bytes is 1600000 bits, which is above 1048576, so it shows "1.53" followed by the
        /// megabit unit text.
        /// </summary>
        public static string FormatSpeed(int count)
        {
            count *= 8; // convert to bits
            // Both tests are strict, so exactly 1048576 bits shows as "1024" in the kilobit unit,
            // and exactly 1024 bits stays as "1024" in the bits unit.
            if (count > 1048576)
            {
                return FormatSpeed(count / 1048576.0) + " " + KxGuiResources.ConnectionInfo_mbs;
            }
            if (count > 1024)
            {
                return FormatSpeed(count / 1024.0) + " " + KxGuiResources.ConnectionInfo_kbs;
            }
            return count + " " + KxGuiResources.ConnectionInfo_bs;
        }

        /// <summary>
        /// Zero is shown as an empty cell rather than "0" with a unit. Any other value is followed
        /// by a space and the hertz unit text.
        /// </summary>
        private static string FormatRefresh(int vertRefresh)
        {
            if (vertRefresh == 0)
            {
                return String.Empty;
            }
            else
            {
                return vertRefresh + " " + KxGuiResources.ConnectionInfo_Hz;
            }
        }

        /// <summary>
        /// Puts the frame rate first and the renderer type in parentheses; for example, 60 and type
        /// X gives "60 (X)".
        /// </summary>
        private static string FormatRenderedFps(string type, int fps) {
            return string.Format("{0} ({1})", fps, type);
        }

        private class DataGridViewPanel : Panel
        {
            private readonly DataGridView _dgv;
            public DataGridViewPanel(DataGridView dgv)
            {
                _dgv = dgv;
                Controls.Add(_dgv);
                Margin = new Padding();
            }

            /// <summary>
            /// Ignores the proposed size. The width is the sum of the column widths plus the left
            /// and right padding; the height is the sum of the row heights plus the header height
            /// and the top and bottom padding; both then add the system border size on each side.
            /// With the 12, 12, 12, 6 padding set on this panel, that is 24 extra width and 18
            /// extra height before borders.
            /// </summary>
            public override Size GetPreferredSize(Size proposedSize)
            {
                int width = 0;
                foreach (var column in _dgv.Columns)
                {
                    width += ((DataGridViewColumn)column).Width;
                }
                width += Padding.Left + Padding.Right;

                int height = 0;
                foreach (var row in _dgv.Rows)
                {
                    height += ((DataGridViewRow)row).Height;
                }
                height += _dgv.ColumnHeadersHeight;
                height += Padding.Top + Padding.Bottom;
                var border = SystemInformation.BorderSize;
                return new Size(width + border.Width * 2, height + border.Height * 2);
            }

        }

        /// <summary>
        /// Grid whose clipboard text is plain text covering all rows and columns, used by the copy
        /// button.
        /// </summary>
        private class CCDataGridView : DataGridView
        {
            public override System.Windows.Forms.DataObject GetClipboardContent()
            {
                string ret = "";
                foreach (DataGridViewRow row in Rows)
                {
                    for (int col = 0; col < ColumnCount; col++)
                    {
                        // Joins every column of a row, including the item number, with " : " and
                        // ends each row with a newline, for example "1 : label : value". A null
                        // cell value adds nothing.
                        ret += row.Cells[col].Value;
                        if (col != ColumnCount - 1)
                        {
                            ret += " : ";
                        }
                    }

                    ret += Environment.NewLine;
                }
                return new DataObject(ret);
            }
        }
    }
}
