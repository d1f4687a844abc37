/*
 * Holds one camera's settings dialog, where every public property reads or writes a control
 * directly, so the dialog itself is the store Main writes and reads back. The detection thread
 * pushes frames through UpdateFrame, which keeps one copy for GetProcessedFrame and gives another
 * to the Thresholder panel, under a lock on the panel. Shape strings for the mask, fences and
 * markers pass straight through to the panel. The alert delay is kept as an end time: Delay lets
 * an alert pass and starts a new wait. SendAlert then writes the snapshot into each folder listed
 * in Actions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using sdai_wrap.Properties;

namespace DA
{
    /// <summary>
    /// Settings dialog of one camera. It holds the tracker settings, the weekly schedule, the
    /// actions and a Thresholder panel that shows the live frames and where the mask polygon,
    /// fences and markers are drawn. It also keeps the last processed frame and the alert delay
    /// for Main.
    /// </summary>
    public class ConfigureDA : Form
    {
        #region Variables
        /// <summary>
        /// Raised on the user's edits only, never while Main assigns the properties.
        /// </summary>
        public event EventHandler EvtAlgoChanged;

        /// <summary>
        /// Calibration requests: the start and stop buttons set theirs to 1, Main reads and clears
        /// them.
        /// </summary>
        public int StartCalibration { get; set; }
        public int StopCalibration { get; set; }

        /// <summary>
        /// Owned by this form. UpdateFrame replaces and disposes it, and it is handed out only as
        /// clones, so callers never hold the stored bitmap.
        /// </summary>
        Bitmap _processedFrame;
        /// <summary>
        /// MinValue puts the end far in the past, so GetDelay returns 0 and the first Delay call
        /// passes.
        /// </summary>
        DateTime _delayEnd = DateTime.MinValue;
        #endregion

        #region Properties
        public string CameraId { get { return _cameraId.Text; } set { _cameraId.Text = value; } }
        /// <summary>
        /// Every '|' is dropped on read, so this text cannot add a field to the '|'-separated
        /// configuration string seen in MainTests. The setter stores the text as given.
        /// </summary>
        public string Actions { get { return _actions.Text.Replace("|", ""); } set { _actions.Text = value; } }
        /// <summary>
        /// The panel keeps the shapes. ThresholderTests show the polygon held in panel pixels, and
        /// fences and markers held in thousandths of the panel size.
        /// </summary>
        public string Polygon { get { return _thresholder.Polygon; } set { _thresholder.Polygon = value; } }
        public string Fences { get { return _thresholder.FencesList; } set { _thresholder.FencesList = value; } }
        public string CalibMarkers { get { return _thresholder.MarkersList; } set { _thresholder.MarkersList = value; } }

        /// <summary>
        /// Rules separated by '&amp;', each written after its own '&amp;' as
        /// "HH:mm,HH:mm,Day,Day,...", with "OnActivity" last when the rule expects activity.
        /// </summary>
        public string List_schedule
        {
            // Each item gets its own leading '&'. For example, items "08:00,18:00,Monday" and
            // "20:00,22:00,Sunday" give "&08:00,18:00,Monday&20:00,22:00,Sunday", and an empty
            // list gives "".
            get { return string.Concat(_rules.Items.Cast<string>().Select(rule => "&" + rule)); }
            set
            {
                _rules.Items.Clear();
                // RemoveEmptyEntries drops the empty piece before the leading '&' and any piece
                // from "&&", so a get followed by a set keeps the same items. A null value throws
                // on Split.
                _rules.Items.AddRange(value.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        public bool RulesActive { get { return _rulesActive.Checked; } set { _rulesActive.Checked = value; } }
        public bool Shade { get { return _shade.Checked; } set { _shade.Checked = value; } }
        public bool Smoothing { get { return _smoothing.Checked; } set { _smoothing.Checked = value; } }
        public bool BetterAspect { get { return _betterAspect.Checked; } set { _betterAspect.Checked = value; } }
        public bool Filtering { get { return _filtering.Checked; } set { _filtering.Checked = value; } }
        /// <summary>
        /// Kept as 0 or 1. Any value other than 1 unchecks the box, so setting 2 reads back as 0.
        /// </summary>
        public int RawRecords { get { return _rawRecords.Checked ? 1 : 0; } set { _rawRecords.Checked = value == 1; } }

        /// <summary>
        /// NumericUpDown throws ArgumentOutOfRangeException for values outside its range. The
        /// maxima come from AddNumber and the minimum stays at the control's default of 0, so these
        /// setters reject negatives and values above the maxima.
        /// </summary>
        public int Gain { get { return (int)_gain.Value; } set { _gain.Value = value; } }
        public int Perspective { get { return (int)_perspective.Value; } set { _perspective.Value = value; } }
        public int Resolution { get { return (int)_resolution.Value; } set { _resolution.Value = value; } }
        public int AlertThreshold { get { return (int)_alertThreshold.Value; } set { _alertThreshold.Value = value; } }
        public int AlertDelay { get { return (int)_alertDelay.Value; } set { _alertDelay.Value = value; } }
        public int MaxInActiveLifeTime { get { return (int)_maxInActiveLifeTime.Value; } set { _maxInActiveLifeTime.Value = value; } }
        public int MinActiveLifeTime { get { return (int)_minActiveLifeTime.Value; } set { _minActiveLifeTime.Value = value; } }
        public int MinAmplitude { get { return (int)_minAmplitude.Value; } set { _minAmplitude.Value = value; } }
        public int MaxObjectsNumber { get { return (int)_maxObjectsNumber.Value; } set { _maxObjectsNumber.Value = value; } }
        public int ActiveCalibration { get { return (int)_activeCalibration.Value; } set { _activeCalibration.Value = value; } }
        public int LevelCalibration { get { return (int)_levelCalibration.Value; } set { _levelCalibration.Value = value; } }
        public int FileIdCalibration { get { return (int)_fileIdCalibration.Value; } set { _fileIdCalibration.Value = value; } }
        public int PedestrianMaxHeight { get { return (int)_pedestrianMaxHeight.Value; } set { _pedestrianMaxHeight.Value = value; } }
        public int PedestrianMinHeight { get { return (int)_pedestrianMinHeight.Value; } set { _pedestrianMinHeight.Value = value; } }
        public int DisplayTrackerInfo { get { return (int)_displayTrackerInfo.Value; } set { _displayTrackerInfo.Value = value; } }
        #endregion

        public ConfigureDA()
        {
            InitializeComponent();
        }

        #region Frames and shapes
        /// <summary>
        /// Visible is also the test _settingChanged uses, so this is true exactly while edits are
        /// being reported.
        /// </summary>
        public bool IsConfiguring()
        {
            return Visible;
        }

        /// <summary>
        /// Called on the detection worker thread. Keeps a copy as the last processed frame and
        /// shows another in the panel, both swapped under the panel's lock that OnPaint takes.
        /// </summary>
        public void UpdateFrame(Bitmap img)
        {
            // Locking the panel object pairs with the lock in GetProcessedFrame, so a reader never
            // clones _processedFrame between its Dispose and its replacement.
            lock (_thresholder)
            {
                if (_processedFrame != null)
                    _processedFrame.Dispose();
                // A clone, so the caller may dispose or reuse img once this returns without
                // touching the stored frame.
                _processedFrame = (Bitmap)img.Clone();

                // A second, separate clone, so the panel's frame and _processedFrame can each be
                // disposed without affecting the other.
                _thresholder.LastFrame = (Bitmap)img.Clone();
                // The panel's Delay and MaxObjets are refreshed from this form on every frame, so
                // they follow edits and the running delay.
                _thresholder.Delay = GetDelay();
                _thresholder.MaxObjets = MaxObjectsNumber;
            }
            // Invalidate only queues a repaint, so it is called after the lock is released.
            _thresholder.Invalidate();
        }

        /// <summary>
        /// A copy of the last processed frame that the caller owns; null before the first.
        /// </summary>
        public Bitmap GetProcessedFrame()
        {
            lock (_thresholder)
            {
                // Each call clones again, and the caller must dispose the result. The lock keeps
                // UpdateFrame from disposing the stored frame during the clone.
                return _processedFrame == null ? null : (Bitmap)_processedFrame.Clone();
            }
        }

        public void UpdateMessageType(int type)
        {
            _thresholder.MessageType = type;
        }

        public Bitmap GetMask()
        {
            return _thresholder.GetMask();
        }

        public void DrawMaskContour(ref Bitmap frame)
        {
            _thresholder.DrawMaskContour(ref frame);
        }

        public void DrawFences(ref Bitmap frame)
        {
            _thresholder.DrawFences(ref frame);
        }

        /// <summary>
        /// Sets the panel's polygon and rebuilds its mask, from the last frame or else from the
        /// mask's own size. With neither, the first frame's DrawMaskContour builds it.
        /// </summary>
        public void SetMask(string polygon)
        {
            _thresholder.Polygon = polygon;
            // The last live frame is preferred. The panel's current mask bitmap is used only
            // before any frame has arrived.
            Bitmap frame = _thresholder.LastFrame ?? _thresholder.GetMask();
            if (frame != null)
            {
                // Reads the polygon back from the panel, so its normalised form is used;
                // ThresholderTests show "" becoming the four panel corners. For example,
                // "0,0;240,0;240,360;" gives three points, because the empty piece after the last
                // ';' fails the Length == 2 filter. A non-numeric coordinate throws
                // FormatException.
                Point[] points = _thresholder.Polygon.Split(';').Select(p => p.Split(',')).Where(p => p.Length == 2)
                    .Select(p => new Point(Convert.ToInt32(p[0]), Convert.ToInt32(p[1]))).ToArray();
                _thresholder.CreateMask(frame, points);
            }
        }

        public void SetFences(string fences)
        {
            _thresholder.FencesList = fences;
        }

        public void SetMarkers(string markers)
        {
            _thresholder.MarkersList = markers;
        }

        public void SetActions(string actions)
        {
            Actions = actions;
        }
        #endregion

        #region Alerts
        /// <summary>
        /// Starts the alert delay with that many seconds; 0 leaves no delay running.
        /// </summary>
        public void InitDelay(int seconds)
        {
            // Zero or negative seconds put the end at or before now, which GetDelay reports as 0,
            // that is, no delay.
            _delayEnd = DateTime.Now.AddSeconds(seconds);
        }

        /// <summary>
        /// True when no delay is running, and then a new one of AlertDelay seconds starts; false
        /// while one runs.
        /// </summary>
        public bool Delay()
        {
            // GetDelay rounds up, so a wait with 0.2 s left still counts as 1 and blocks the
            // alert.
            if (GetDelay() > 0)
                return false;
            // With AlertDelay 0 the new end is now, so the next call passes again. With 60, every
            // call in the next minute returns false.
            InitDelay(AlertDelay);
            return true;
        }

        /// <summary>
        /// Whole seconds left in the running delay, 0 when none.
        /// </summary>
        public int GetDelay()
        {
            // Ceiling rounds partial seconds up. For example, 4.1 s left gives 5, and an end 3 s
            // in the past gives -3, which Max clamps to 0.
            return Math.Max(0, (int)Math.Ceiling((_delayEnd - DateTime.Now).TotalSeconds));
        }

        /// <summary>
        /// Carries out the actions: Actions is a list of folders separated by ';', and the
        /// snapshot is saved into each as a JPEG named with the time and the alert. The subject
        /// and message texts are not used by the folder action.
        /// </summary>
        public void SendAlert(string alert, string subject, string message, Bitmap snapshot)
        {
            // Actions has already had its '|' removed. RemoveEmptyEntries skips the empty names
            // from ";;" or a trailing ';', and an empty Actions saves nothing.
            foreach (string folder in Actions.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // CreateDirectory does nothing for an existing folder, so a folder that does not
                // exist yet is made before the save.
                Directory.CreateDirectory(folder);
                // The milliseconds keep two alerts within the same second apart. The alert text
                // ends the name, which lets MainTests find the file with "*activity detected.jpg".
                snapshot.Save(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + " " + alert + ".jpg"), ImageFormat.Jpeg);
            }
        }
        #endregion

        #region Event handlers
        void _settingChanged(object sender, EventArgs e)
        {
            // Main assigns the properties while the dialog is hidden, so only the user's edits
            // reach the running detection.
            EventHandler handler = EvtAlgoChanged;
            // The delegate is copied first, so a handler removed between the null check and the
            // call cannot make the call hit null.
            if (Visible && handler != null)
                handler(this, EventArgs.Empty);
        }

        void _drawMode_CheckedChanged(object sender, EventArgs e)
        {
            // The three radio buttons share this handler. They sit in one container, so at most
            // one flag ends up true.
            _thresholder.DrawMask = _drawMask.Checked;
            _thresholder.DrawFence = _drawFence.Checked;
            _thresholder.DrawMarker = _drawMarker.Checked;
        }

        void _clearMarkers_Click(object sender, EventArgs e)
        {
            // Unchecking the marker tool fires CheckedChanged, so _drawMode_CheckedChanged also
            // turns the panel's DrawMarker off.
            _thresholder.ClearMarkers(0);
            _drawMarker.Checked = false;
            _thresholder.Invalidate();
            // Reported like any other edit, so while the dialog is visible the cleared markers
            // reach detection at once.
            _settingChanged(sender, e);
        }

        void _startCalibration_Click(object sender, EventArgs e)
        {
            // This only raises the flag. Until Main clears it, further clicks add nothing, so two
            // clicks count as one request.
            StartCalibration = 1;
            _settingChanged(sender, e);
        }

        void _stopCalibration_Click(object sender, EventArgs e)
        {
            StopCalibration = 1;
            _settingChanged(sender, e);
        }

        void _addRule_Click(object sender, EventArgs e)
        {
            // Only HH:mm of the pickers is used, and the date part is ignored. For example, 08:00
            // to 18:00 with Monday checked and On activity ticked gives
            // "08:00,18:00,Monday,OnActivity". Days follow the list order, Sunday first.
            string rule = _begin.Value.ToString("HH:mm") + "," + _end.Value.ToString("HH:mm");
            foreach (object day in _days.CheckedItems)
                rule += "," + day;
            if (_onActivity.Checked)
                rule += ",OnActivity";
            // Rule edits never call _settingChanged, so adding or removing a rule raises no
            // EvtAlgoChanged.
            _rules.Items.Add(rule);
        }

        void _removeRule_Click(object sender, EventArgs e)
        {
            // With nothing selected, SelectedIndex is -1 and the click does nothing.
            if (_rules.SelectedIndex >= 0)
                _rules.Items.RemoveAt(_rules.SelectedIndex);
        }
        #endregion

        #region Component Designer generated code
        private Thresholder _thresholder;
        private RadioButton _drawMask, _drawFence, _drawMarker;
        private TableLayoutPanel _settings;
        private TextBox _cameraId, _actions;
        private CheckBox _rulesActive, _rawRecords, _shade, _smoothing, _betterAspect, _filtering, _onActivity;
        private NumericUpDown _gain, _perspective, _resolution, _alertThreshold, _alertDelay, _maxInActiveLifeTime,
            _minActiveLifeTime, _minAmplitude, _maxObjectsNumber, _activeCalibration, _levelCalibration,
            _fileIdCalibration, _pedestrianMaxHeight, _pedestrianMinHeight, _displayTrackerInfo;
        private DateTimePicker _begin, _end;
        private CheckedListBox _days;
        private ListBox _rules;
        private Button _addRule, _removeRule;

        /// <summary>
        /// Only some controls report edits: the panel's BoundsChanged, the camera id, the AddCheck
        /// boxes and the AddNumber fields call _settingChanged. The actions box, Rules active and
        /// the schedule controls do not. The day list holds the DayOfWeek names, which are the same
        /// words the rules contain.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Thresholder: fixed size, since fences and markers are normalised on it
            // 
            this._thresholder = new Thresholder();
            this._thresholder.Location = new Point(12, 12);
            this._thresholder.Size = new Size(480, 360);
            this._thresholder.BoundsChanged += _settingChanged;
            this.Controls.Add(this._thresholder);
            // 
            // Shape tools
            // 
            this._drawMask = AddTool(new RadioButton(), "Mask", Resources.ref_26x26, 12, _drawMode_CheckedChanged);
            this._drawFence = AddTool(new RadioButton(), "Fences", Resources.ref1_26x26, 92, _drawMode_CheckedChanged);
            this._drawMarker = AddTool(new RadioButton(), "Markers", Resources.ref2_26x26, 172, _drawMode_CheckedChanged);
            AddTool(new Button(), "Clear", Resources.delete_ref_26x26, 252, _clearMarkers_Click);
            AddTool(new Button(), "Calib.", Resources.filesave_26x26, 332, _startCalibration_Click);
            AddTool(new Button(), "Stop", null, 412, _stopCalibration_Click);
            // 
            // Schedule
            // 
            this._begin = AddControl(new DateTimePicker(), 12, 420, 70, 24);
            this._end = AddControl(new DateTimePicker(), 88, 420, 70, 24);
            this._begin.Format = this._end.Format = DateTimePickerFormat.Custom;
            this._begin.CustomFormat = this._end.CustomFormat = "HH:mm";
            this._begin.ShowUpDown = this._end.ShowUpDown = true;
            this._onActivity = AddControl(new CheckBox(), 12, 450, 146, 24);
            this._onActivity.Text = "On activity";
            this._days = AddControl(new CheckedListBox(), 164, 420, 110, 130);
            this._days.CheckOnClick = true;
            this._days.Items.AddRange(Enum.GetNames(typeof(DayOfWeek)));
            this._addRule = AddControl(new Button(), 12, 480, 70, 26);
            this._addRule.Text = "Add rule";
            this._addRule.Click += _addRule_Click;
            this._removeRule = AddControl(new Button(), 88, 480, 70, 26);
            this._removeRule.Text = "Remove";
            this._removeRule.Click += _removeRule_Click;
            this._rules = AddControl(new ListBox(), 280, 420, 212, 130);
            // 
            // Settings
            // 
            this._settings = new TableLayoutPanel();
            this._settings.Location = new Point(504, 12);
            this._settings.Size = new Size(300, 538);
            this._settings.ColumnCount = 2;
            this._settings.AutoScroll = true;
            this.Controls.Add(this._settings);
            this._cameraId = AddSetting("Camera id", new TextBox());
            this._cameraId.TextChanged += _settingChanged;
            this._actions = AddSetting("Actions (folders)", new TextBox());
            this._rulesActive = AddSetting("Rules active", new CheckBox());
            this._rawRecords = AddCheck("Raw records");
            this._shade = AddCheck("Shade");
            this._smoothing = AddCheck("Smoothing");
            this._betterAspect = AddCheck("Better aspect");
            this._filtering = AddCheck("Filtering");
            this._gain = AddNumber("Gain", 1000);
            this._perspective = AddNumber("Perspective", 100);
            this._resolution = AddNumber("Resolution", 10);
            this._alertThreshold = AddNumber("Alert threshold", 1000);
            this._alertDelay = AddNumber("Alert delay (s)", 3600);
            this._maxInActiveLifeTime = AddNumber("Max inactive life time", 100000);
            this._minActiveLifeTime = AddNumber("Min active life time", 1000);
            this._minAmplitude = AddNumber("Min amplitude", 255);
            this._maxObjectsNumber = AddNumber("Max objects", 1000);
            this._activeCalibration = AddNumber("Active calibration", 1);
            this._levelCalibration = AddNumber("Calibration level", 100);
            this._fileIdCalibration = AddNumber("Calibration file id", 100000);
            this._pedestrianMaxHeight = AddNumber("Pedestrian max height", 1000);
            this._pedestrianMinHeight = AddNumber("Pedestrian min height", 1000);
            this._displayTrackerInfo = AddNumber("Display tracker info", 1);
            // 
            // OK and Cancel
            // 
            Button ok = AddControl(new Button(), 648, 560, 75, 26);
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            Button cancel = AddControl(new Button(), 729, 560, 75, 26);
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            this.AcceptButton = ok;
            this.CancelButton = cancel;
            // 
            // ConfigureDA
            // 
            this.ClientSize = new Size(816, 598);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Activity detection";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// A radio button gets button appearance and reports through CheckedChanged, which fires on
        /// both check and uncheck. Other buttons report through Click. All tools share the row at y
        /// 380, at the caller's x.
        /// </summary>
        private T AddTool<T>(T tool, string text, Image image, int x, EventHandler handler) where T : ButtonBase
        {
            tool.Text = text;
            tool.Image = image;
            tool.TextImageRelation = TextImageRelation.ImageBeforeText;
            tool.Bounds = new Rectangle(x, 380, 76, 32);
            RadioButton mode = tool as RadioButton;
            if (mode != null)
            {
                mode.Appearance = Appearance.Button;
                mode.CheckedChanged += handler;
            }
            else
                tool.Click += handler;
            this.Controls.Add(tool);
            return tool;
        }

        /// <summary>
        /// Places the control at absolute bounds on the form itself, outside the settings table.
        /// </summary>
        private T AddControl<T>(T control, int x, int y, int width, int height) where T : Control
        {
            control.Bounds = new Rectangle(x, y, width, height);
            this.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// The table has two columns, so each label and its control fill one row, in call order.
        /// </summary>
        private T AddSetting<T>(string label, T control) where T : Control
        {
            this._settings.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            this._settings.Controls.Add(control);
            return control;
        }

        private CheckBox AddCheck(string label)
        {
            CheckBox check = AddSetting(label, new CheckBox());
            check.CheckedChanged += _settingChanged;
            return check;
        }

        /// <summary>
        /// Maximum is set here, before Main assigns any value, so that larger values such as 3600
        /// for the alert delay are accepted by the property setters.
        /// </summary>
        private NumericUpDown AddNumber(string label, int maximum)
        {
            NumericUpDown number = AddSetting(label, new NumericUpDown());
            number.Maximum = maximum;
            number.ValueChanged += _settingChanged;
            return number;
        }
        #endregion
    }
}
