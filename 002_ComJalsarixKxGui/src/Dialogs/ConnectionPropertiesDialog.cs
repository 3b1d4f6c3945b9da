/*
 * Chooses and supports the connection-properties dialog for a remote console session. The static
 * Create factory asks the RcCore which encoding it supports and returns the matching subclass,
 * checking ICT4K first, then ICT, and otherwise falling back to G2. Only the ICT4K variant also
 * receives the connection parameters and parent frame. The base keeps the core and the
 * device-preferences manager for its subclasses. It also provides small value types for list
 * entries, whose Equals overrides let a subclass select an entry by building a throwaway instance
 * with the same key, and a slider panel whose layout can be rebuilt.
 */
using System;
using System.Windows.Forms;
using Com.Jalsarix.KxGui.Preferences;
using log4net;
using Com.Jalsarix.RcCore;

namespace Com.Jalsarix.KxGui.Dialogs
{
    internal class ConnectionPropertiesDialog : Form
    {
        /// <summary>
        /// The logger is static and named after the base type, so subclasses that use it write
        /// their entries under ConnectionPropertiesDialog.
        /// </summary>
        protected static readonly log4net.ILog Logger =
            log4net.LogManager.GetLogger(typeof(ConnectionPropertiesDialog));

        /// <summary>
        /// Subclasses use this core to read the current encoding settings and to send changed ones.
        /// </summary>
        protected readonly RcCore.RcCore _core;

        /// <summary>
        /// Subclasses read the current DevicePreferences from this manager and hand it a
        /// replacement when the user changes a setting.
        /// </summary>
        protected readonly DevicePreferencesManager _devPrefMgr;

        public static ConnectionPropertiesDialog Create(RcCore.RcCore core, DevicePreferencesManager devicePreferencesManager, DeviceConnectionParams deviceConnectionParams, RemoteConsoleFrame parent)
        {
            // The order of checks matters: a core that reports both ICT4K and ICT support gets the
            // ICT4K dialog, because that check comes first.
            if (core.IsEncodingIct4KSupported())
            {
                return new ConnectionPropertiesDialogICT4K(core, devicePreferencesManager, deviceConnectionParams, parent);
            }
            else if (core.IsEncodingIctSupported())
            {
                return new ConnectionPropertiesDialogICT(core, devicePreferencesManager);
            }
            else
            {
                return new ConnectionPropertiesDialogG2(core, devicePreferencesManager);
            }
        }

        /// <summary>
        /// The constructor is protected, so dialogs come from Create or from subclass constructors
        /// only.
        /// </summary>
        protected ConnectionPropertiesDialog(RcCore.RcCore core, DevicePreferencesManager devicePreferencesManager)
        {
            _core = core;
            _devPrefMgr = devicePreferencesManager;
        }

        /// <summary>
        /// Pairs a display name with a color depth. Equality and hash use only the depth, so new
        /// DepthInfo("", d) matches the listed entry for d whatever that entry's name is. ToString
        /// supplies the text shown in a combo box.
        /// </summary>
        protected sealed class DepthInfo
        {
            private readonly String _depthName;

            private readonly RcCoreConstants.ColorDepth _depth;

            public DepthInfo(String depthName, RcCoreConstants.ColorDepth depth)
            {
                this._depthName = depthName;
                this._depth = depth;
            }

            internal String DepthName
            {
                get
                {
                    return _depthName;
                }
            }

            internal RcCoreConstants.ColorDepth Depth
            {
                get
                {
                    return _depth;
                }
            }

            public override String ToString()
            {
                return DepthName;
            }

            public override int GetHashCode()
            {
                return Depth.GetHashCode();
            }

            public override bool Equals(Object obj)
            {
                DepthInfo depthInfo = obj as DepthInfo;
                // The static object.Equals boxes both enum values and compares them by value.
                return depthInfo != null && Equals(_depth, depthInfo.Depth);
            }
        }

        /// <summary>
        /// List entry for a compression choice. Equality covers only compression, color depth and
        /// subsampling, and ignores category, names and noise filter. Any two instances whose three
        /// settings are all null (the Auto entry, for example) are therefore equal.
        /// </summary>
        protected sealed class CompressionInfo
        {
            private readonly String _categoryName;

            private readonly String _compressionName;

            private readonly RcCoreConstants.Compression? _compression;

            private readonly RcCoreConstants.ColorDepth? _colorDepth;

            private readonly RcCoreConstants.ColorSubsampling? _subsampling;

            private readonly int? _noiseFilter;

            /// <summary>
            /// Leaves the color depth, subsampling, noise filter and category null, so only the
            /// compression takes part in equality.
            /// </summary>
            public CompressionInfo(String compressionName, RcCoreConstants.Compression? compression) :this(compressionName, compression, null)
            {
            }

            /// <summary>
            /// Builds an entry that has no display name, with only compression and depth set.
            /// </summary>
            public CompressionInfo(RcCoreConstants.Compression? compression, RcCoreConstants.ColorDepth? colorDepth) : this(null, compression, colorDepth)
            {
            }

            public CompressionInfo(String compressionName, RcCoreConstants.Compression? compression, RcCoreConstants.ColorDepth? colorDepth)
            {
                this._compressionName = compressionName;
                this._compression     = compression;
                this._colorDepth      = colorDepth;
            }

            /// <summary>
            /// This is the only constructor that sets category, subsampling and noise filter. The
            /// others leave these fields null.
            /// </summary>
            public CompressionInfo(String categoryName, String compressionName, RcCoreConstants.Compression? compression,
                                                                                RcCoreConstants.ColorDepth? colorDepth,
                                                                                RcCoreConstants.ColorSubsampling? subsampling,
                                                                                int? noiseFilter)
            {
                this._categoryName    = categoryName;
                this._compressionName = compressionName;
                this._compression     = compression;
                this._colorDepth      = colorDepth;
                this._subsampling     = subsampling;
                this._noiseFilter     = noiseFilter;
            }

            internal String Category
            { 
                get
                {
                    return _categoryName;
                }
            }

            internal String CompressionName
            {
                get
                {
                    return _compressionName;
                }
            }

            internal RcCoreConstants.Compression? Compression
            {
                get
                {
                    return _compression;
                }
            }

            internal RcCoreConstants.ColorDepth? ColorDepth
            {
                get
                {
                    return _colorDepth;
                }
            }

            internal RcCoreConstants.ColorSubsampling? Subsampling
            {
                get
                {
                    return _subsampling;
                }
            }

            internal int? NoiseFilter
            {
                get
                {
                    return _noiseFilter;
                }
            }

            public override String ToString()
            {
                return CompressionName;
            }

            /// <summary>
            /// Returns -1 unless compression, depth and subsampling are all set, and the
            /// subsampling hash otherwise. Equal instances have equal values in all three fields,
            /// so they always get the same hash. For example, two entries that differ only in
            /// compression share a hash, and Equals still tells them apart.
            /// </summary>
            public override int GetHashCode()
            {
                return  null != _compression
                     && null != _colorDepth 
                     && null != _subsampling
                     ?
                    _subsampling.GetHashCode()
                    :
                    -1;
            }

            public override bool Equals(Object obj)
            {
                CompressionInfo compInfo = obj as CompressionInfo;
                // The static object.Equals treats null == null as true, so entries whose settings
                // are null match each other field by field.
                return compInfo != null
                    && Equals(_compression, compInfo.Compression)
                    && Equals(_colorDepth, compInfo.ColorDepth)
                    && Equals(_subsampling, compInfo.Subsampling);
            }
        }

        /// <summary>
        /// Pairs a display name with a subsampling mode. It has no Equals override, so two
        /// instances are equal only if they are the same object.
        /// </summary>
        protected sealed class SubsamplingInfo
        {
            private readonly String                         _name;
            private readonly RcCoreConstants.ColorSubsampling _subsampling;

            public String Name
            {
                get
                {
                   return _name;
                }
            }
            public RcCoreConstants.ColorSubsampling Subsampling
            {
                get
                {
                   return _subsampling;
                }
            }
            public SubsamplingInfo(String name, RcCoreConstants.ColorSubsampling subsampling)
            {
                _name             = name;
                _subsampling = subsampling;
            }
        }

        /// <summary>
        /// Wraps a TrackBar supplied by the caller and adds None/Low/High labels around it. The
        /// layout depends on the bar's range, so Create must run again whenever Minimum or Maximum
        /// changes.
        /// </summary>
        protected class SmoothingSlider : TableLayoutPanel
        {
            private TrackBar _bar;

            public SmoothingSlider(TrackBar bar)
            {
                _bar = bar;
                Create();
            }

            /// <summary>
            /// Rebuilds the panel from scratch. SuspendLayout and ResumeLayout make the panel lay
            /// out only once for the whole batch of changes.
            /// </summary>
            public void Create()
            {
                SuspendLayout();
                // Clearing first means a repeated call replaces the previous labels instead of
                // adding more.
                this.Controls.Clear();
  
                AutoSize               = true;
                AutoSizeMode           = AutoSizeMode.GrowAndShrink;
                Padding                = new Padding(0);
                Margin                 = new Padding(0);

                _bar.AutoSize          = true;
                _bar.Dock              = DockStyle.Fill;

                Label infoOffLabel     = new Label();
                infoOffLabel.Text      = KxGuiResources.ConnPropsDlg_NoneSmoothing;
                infoOffLabel.AutoSize  = true;
                infoOffLabel.Dock      = DockStyle.Fill;

                Label infoLowLabel     = new Label();
                infoLowLabel.Text      = KxGuiResources.ConnPropsDlg_LowSmoothing;
                infoLowLabel.AutoSize  = true;
                infoLowLabel.Dock      = DockStyle.Fill;

                Label infoHighLabel    = new Label();
                infoHighLabel.Text     = KxGuiResources.ConnPropsDlg_HighSmoothing;
                infoHighLabel.AutoSize = true;
                infoHighLabel.Dock     = DockStyle.Fill;

                // With a two-step range there is one row: Low, the bar, High. The None label is
                // created but not added. With a wider range the bar sits on the first row and the
                // three labels go beneath it.
                if (_bar.Maximum - _bar.Minimum == 1)
                {
                    ColumnCount            = 3;
                    RowCount               = 1;
                    infoLowLabel.Margin    = new Padding(0,3,0,0);
                    _bar.Margin            = new Padding(0,3,0,3);
                    infoHighLabel.Margin   = new Padding(0,3,0,0);
                    infoLowLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
                    infoHighLabel.TextAlign= System.Drawing.ContentAlignment.MiddleLeft;
                    Controls.Add(infoLowLabel, 0, 0);
                    Controls.Add(_bar, 1, 0);
                    Controls.Add(infoHighLabel, 2, 0);
                }
                else
                {
                    ColumnCount            = 3;
                    RowCount               = 2;
                    _bar.Margin            = new Padding(3,0,3,0);
                    infoOffLabel.Margin    = new Padding(0);
                    infoLowLabel.Margin    = new Padding(0);
                    infoHighLabel.Margin   = new Padding(0);
                    infoOffLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                    infoLowLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
                    infoHighLabel.TextAlign= System.Drawing.ContentAlignment.MiddleRight;
                    Controls.Add(_bar, 1, 0);
                    // Spanning all three columns lets the None, Low and High labels line up under
                    // the left end, the middle and the right end of the track.
                    SetColumnSpan(_bar, 3);
                    Controls.Add(infoOffLabel, 0, 1);
                    Controls.Add(infoLowLabel, 1, 1);
                    Controls.Add(infoHighLabel, 2, 1);
                    UIUtils.fitControls(this, new Control[] { infoOffLabel, infoLowLabel, infoHighLabel });
                }
                ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                ResumeLayout();
            }
        }
    }
}
