/*
 * Runs activity detection on a stream of frames, gates it by a weekly schedule and turns results
 * into text alerts with on-screen messages. ProcessFrame is the entry point: it checks the
 * schedule, starts a worker thread that runs DoDetection on a copy of the frame when none is
 * running, and reads the results DAI_GetActivity left in the shared _outputs. Alerts and the
 * displayed frame go through the ConfigureDA instance in _da. Settings live in fields that are
 * mirrored in three places: the '|'-separated Configuration string, the _da dialog opened by
 * Configure, and _options, which SetTrackerOptions rebuilds. Dispose stops the worker and closes
 * DAI.
 */
using System;
using System.Drawing;
using System.Threading;

using dai_lib_wrapper;
using DA;

namespace Plugins
{
    /// <summary>
    /// Call Dispose to stop the worker and close DAI; the finalizer path skips EndDAI, so it
    /// releases neither.
    /// </summary>
    public class Main : IDisposable
    {
        private bool _disposed;

        #region Variables
        /// <summary>
        /// Alert raised by the latest ProcessFrame call, or empty for none. It is cleared at the
        /// start of each call and blanked again when _da.Delay() holds the alert back.
        /// </summary>
        public string Alert;
        int _startDelay;
        int _alertDelay;

        /// <summary>
        /// Tracker settings that SetTrackerOptions copies into _options; _minActiveLifeTime is
        /// multiplied by 1000 on the way.
        /// </summary>
        public int _maxInActiveLifeTime;
        public int _minActiveLifeTime;
        public int _minAmplitude;
        public int _maxObjectsNumber;
        public int _startCalibration;
        public int _stopCalibration;
        public int _activeCalibration;
        public int _levelCalibration;
        public int _fileIdCalibration;
        public int _pedestrianMaxHeight;
        public int _pedestrianMinHeight;
        public int _displayTrackerInfo;
        public int _rawrecords;

        /// <summary>
        /// True while inside a schedule interval without the OnActivity term. In that state a
        /// detection only sets _atLeastOneAlarm, and leaving the interval with that flag still
        /// false yields the no activity alert.
        /// </summary>
        bool _noActivityMode = false;
        bool _atLeastOneAlarm = false;
        /// <summary>
        /// When false, the schedule is ignored and every detection raises an alert.
        /// </summary>
        bool _rulesActive = true;

        /// <summary>
        /// Worker that runs DoDetection. At most one is alive at a time, so frames that arrive
        /// while it runs are not analyzed.
        /// </summary>
        Thread _processor;
        DAI _dai;
        ConfigureDA _da;
        int _alertThreshold = 5;
        /// <summary>
        /// Rules separated by '&amp;', each written as "HH:MM,HH:MM,Day,...", optionally with an
        /// OnActivity term; IsInARuleInterval never examines rule 0.
        /// </summary>
        string _list_schedule = "";
        string _polygon = "";
        /// <summary>
        /// Points written as "x,y" and separated by ';', with two points per fence; _calibMarkers
        /// uses the same format.
        /// </summary>
        string _fences = "";
        string _calibMarkers = "";
        string _actions = "";

        /// <summary>
        /// Tracker and display settings, serialized by Configuration and exchanged with the _da
        /// dialog.
        /// </summary>
        public bool _shade = true;
        public bool _smoothing = true;
        public bool _betterAspect = true;
        public bool _filtering = true;
        public int _gain = 5;
        public int _perspective = 95;
        public int _resolution = 2;

        Bitmap _processedFrame;
        public string _cameraId = "";

        /// <summary>
        /// Index in _list_schedule of the rule matched by IsInARuleInterval; -1 until a rule has
        /// matched, and it keeps its old value when none does.
        /// </summary>
        int _activeRuleId = -1;

        DateTime _previousAlrTime = DateTime.Now;

        /// <summary>
        /// Shared with the worker thread. ProcessFrame and SetTrackerOptions write _options,
        /// DoDetection passes both by ref to DAI_GetActivity, and ProcessFrame and SetOsd read
        /// _outputs.
        /// </summary>
        DAI.DAI_PARAMETERS _options = new DAI.DAI_PARAMETERS();
        DAI.DAI_OUTPUT _outputs = new DAI.DAI_OUTPUT();
        #endregion


        #region Constructors - Destructors
        /// <summary>
        /// Subscribing to EvtAlgoChanged lets changes made in the _da dialog reach the fields and
        /// _options while it is open.
        /// </summary>
        public Main()
        {
            if (_da == null)
                _da = new ConfigureDA();
            _da.EvtAlgoChanged += _algoChanged;
        }

        /// <summary>
        /// Copies only the tracker-related values back from _da. The schedule, polygon, actions,
        /// rule flag and alert threshold keep their current values.
        /// </summary>
        void _algoChanged(object sender, EventArgs e)
        {
            _cameraId = _da.CameraId;
            _shade = _da.Shade;
            _smoothing = _da.Smoothing;
            _betterAspect = _da.BetterAspect;
            _filtering = _da.Filtering;
            _gain = _da.Gain;
            _perspective = _da.Perspective;
            _resolution = _da.Resolution;
            _maxObjectsNumber = _da.MaxObjectsNumber;
            _maxInActiveLifeTime = _da.MaxInActiveLifeTime;
            _minActiveLifeTime = _da.MinActiveLifeTime;
            _minAmplitude = _da.MinAmplitude;
            _startCalibration = _da.StartCalibration;
            _stopCalibration = _da.StopCalibration;
            // The start and stop calibration values are cleared on _da right after they are read,
            // so each one reaches this handler only once.
            _da.StartCalibration = 0;
            _da.StopCalibration = 0;
            _activeCalibration = _da.ActiveCalibration;
            _levelCalibration = _da.LevelCalibration;
            _fileIdCalibration = _da.FileIdCalibration;
            _pedestrianMaxHeight = _da.PedestrianMaxHeight;
            _pedestrianMinHeight = _da.PedestrianMinHeight;
            _displayTrackerInfo = _da.DisplayTrackerInfo;
            _rawrecords = _da.RawRecords;
            _alertDelay = _da.AlertDelay;

            _fences = _da.Fences;
            _calibMarkers = _da.CalibMarkers;
            // Rebuilds _options so that the next DAI_GetActivity call sees the new values.
            SetTrackerOptions();
        }

        /// <summary>
        /// Copies the fields into _options and parses the fence and marker strings into numbered
        /// point slots. Slots above the parsed count keep whatever values they held before, because
        /// _options is reused. A non-numeric coordinate makes Convert.ToInt32 throw, and the
        /// exception reaches the caller.
        /// </summary>
        private void SetTrackerOptions()
        {
            _options.betterAspect = Convert.ToInt32(_betterAspect);
            _options.smoothing = Convert.ToInt32(_smoothing);
            _options.shade = Convert.ToInt32(_shade);
            _options.resolution = _resolution;
            _options.gain = _gain;

            _options.maxObjectsNumber = _maxObjectsNumber;
            _options.maxInActiveLifeTime = _maxInActiveLifeTime;
            // Scaled by 1000 for the tracker: a stored 2 is passed as 2000.
            _options.minActiveLifeTime = _minActiveLifeTime * 1000;
            _options.minAmplitude = _minAmplitude;
            _options.activeCalibration = _activeCalibration;
            _options.levelCalibration = _levelCalibration;

            _options.fileIdCalibration = _fileIdCalibration;
            _options.pedestrianMaxHeight = _pedestrianMaxHeight;
            _options.pedestrianMinHeight = _pedestrianMinHeight;
            _options.displayTrackerInfo = _displayTrackerInfo;
            _options.rawrecords = _rawrecords;
            _options.cameraId = _cameraId;

            // An empty string splits into one empty entry, which is skipped, so it yields no
            // fences.
            string[] fencePoints = _fences.Split(';');
            int i = 0;
            foreach (string pt in fencePoints)
            {
                string[] coord = pt.Split(',');
                // An entry without exactly one comma is skipped and does not use up a slot.
                if (coord.Length == 2)
                {
                    i++;
                    if (i == 1)
                    {
                        _options.x1 = Convert.ToInt32(coord[0]);
                        _options.y1 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 2)
                    {
                        _options.x2 = Convert.ToInt32(coord[0]);
                        _options.y2 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 3)
                    {
                        _options.x3 = Convert.ToInt32(coord[0]);
                        _options.y3 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 4)
                    {
                        _options.x4 = Convert.ToInt32(coord[0]);
                        _options.y4 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 5)
                    {
                        _options.x5 = Convert.ToInt32(coord[0]);
                        _options.y5 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 6)
                    {
                        _options.x6 = Convert.ToInt32(coord[0]);
                        _options.y6 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 7)
                    {
                        _options.x7 = Convert.ToInt32(coord[0]);
                        _options.y7 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 8)
                    {
                        _options.x8 = Convert.ToInt32(coord[0]);
                        _options.y8 = Convert.ToInt32(coord[1]);
                    }
                }
            }
            // Two points make one fence, and integer division drops an unpaired point:
            // "1,2;3,4;5,6" gives i = 3 and nbFences = 1.
            _options.nbFences = i / 2;
            // Clears the flag that ProcessFrame sets to 1 while an alert is held back.
            _options.antirebond = 0;

            // At most four markers are stored; extra points are counted but not kept.
            string[] markerPoints = _calibMarkers.Split(';');
            i = 0;
            foreach (string pt in markerPoints)
            {
                string[] coord = pt.Split(',');
                if (coord.Length == 2)
                {
                    i++;
                    if (i == 1)
                    {
                        _options.cx1 = Convert.ToInt32(coord[0]);
                        _options.cy1 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 2)
                    {
                        _options.cx2 = Convert.ToInt32(coord[0]);
                        _options.cy2 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 3)
                    {
                        _options.cx3 = Convert.ToInt32(coord[0]);
                        _options.cy3 = Convert.ToInt32(coord[1]);
                    }
                    if (i == 4)
                    {
                        _options.cx4 = Convert.ToInt32(coord[0]);
                        _options.cy4 = Convert.ToInt32(coord[1]);
                    }
                }
            }
        }
        #endregion

        #region Processing and Detection
        /// <summary>
        /// Runs once per incoming frame and returns either the frame _da last processed, with the
        /// OSD drawn on it, or the input frame. Detection itself runs asynchronously in
        /// DoDetection.
        /// </summary>
        public Bitmap ProcessFrame(Bitmap frame)
        {
            Alert = "";

            // Created on first use, so SetOsd and DoDetection can rely on it once a frame has been
            // processed.
            if (_dai == null)
                _dai = new DAI();

            if (_rulesActive)
            {
                // Outside every schedule interval the frame is returned untouched and no detection
                // thread is started. So is the frame that leaves a no-activity interval straight
                // into an activity interval. Leaving a no-activity interval also resets its
                // bookkeeping here.
                if (!IsInARuleInterval(_list_schedule, ref _activeRuleId)
                    || (_noActivityMode && IsOnActivityMode(_list_schedule, _activeRuleId)))
                {
                    // a no-activity interval ended without any alarm,
                    // so report the absence of activity
                    if (_noActivityMode && !_atLeastOneAlarm)
                        Alert = "no activity detected";

                    _atLeastOneAlarm = false;
                    _noActivityMode = false;
                    // The no activity text is left only in Alert: this return skips both the
                    // sending block and the OSD below.
                    return frame;
                }
                // A matched rule without OnActivity reports missing activity rather than detected
                // activity.
                if (!IsOnActivityMode(_list_schedule, _activeRuleId))
                {
                    _noActivityMode = true;
                }
            }
            // A new worker starts only when the previous one has finished, which limits analysis
            // to one frame at a time.
            if (_processor == null || !_processor.IsAlive)
            {
                _processor = new Thread(DoDetection);
                _processor.Name = "Activity Detection";
                // As a foreground thread, it keeps the process alive until it ends.
                _processor.IsBackground = false;
                // The worker gets its own copy, so the caller may reuse or dispose the frame while
                // analysis runs.
                _processor.Start(frame.Clone());
            }
            // Reads the last results written by the worker, which may belong to an earlier frame.
            if (ActivityDetected())
            {
                if (_rulesActive)
                {
                    if (_noActivityMode)
                    {
                        _atLeastOneAlarm = true;
                    }
                    else
                    {
                        Alert = "activity detected";
                    }
                }
                else
                {
                    Alert = "activity detected";
                }
            }

            if (!string.IsNullOrEmpty(Alert))
            {
                // When _da.Delay() returns true, the alert is sent with the current processed
                // frame and antirebond is reset.
                if (_da.Delay())
                {
                    Bitmap snapshot = _da.GetProcessedFrame();
                    if (snapshot != null)
                    {
                        _da.SendAlert(Alert, "", "", snapshot);
                    }
                    _options.antirebond = 0;
                }
                else
                {
                    // The alert is dropped for this frame, and antirebond = 1 is passed to the
                    // next detection call.
                    _options.antirebond = 1;
                    Alert = "";
                }
            }

            // Drawing the OSD changes this bitmap held by _da in place.
            _processedFrame = _da.GetProcessedFrame();
            if (_processedFrame != null && !_da.IsConfiguring())
            {
                // When _rawrecords is 1, the processed frame is returned without any overlay.
                if (_rawrecords != 1)
                {
                    SetOsd(_processedFrame, Alert);
                }
                return _processedFrame;
            }
            else
                return frame;
        }

        /// <summary>
        /// True when the tracker's first output is positive.
        /// </summary>
        public bool ActivityDetected()
        {
            if (_outputs.out1 > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when any term of the rule at activeRuleId contains "OnActivity". An empty list or
        /// an index of -1 gives false.
        /// </summary>
        public bool IsOnActivityMode(string rules_list, int activeRuleId)
        {
            string[] rules;
            if (rules_list != "" && activeRuleId > -1)
            {
                rules = rules_list.Split('&');
                // activeRuleId comes from IsInARuleInterval, so it is at least 1 and within the
                // same split list.
                string[] rule = rules[activeRuleId].Split(',');
                foreach (string day in rule)
                {
                    if (day.Contains("OnActivity"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first rule, from index 1 on, that names today and whose time window contains
        /// the current time; it writes that rule's index to activeRuleId. Example:
        /// "x&amp;08:00,18:00,Monday" on a Monday at 10:30 sets activeRuleId = 1 and returns true.
        /// </summary>
        public bool IsInARuleInterval(string rules_list, ref int activeRuleId)
        {
            string[] rules;
            if (rules_list != "")
            {
                //On separe les regles avec le symbole &
                rules = rules_list.Split('&');

                // Rule 0 is never examined, because the loop below starts at index 1.
                DateTime date = DateTime.Now;

                // on recupere la premiere regle actives
                for (int i = 1; i < rules.Length; ++i)
                {
                    //On separe les termes de la regle avec le symbole ,
                    string[] rule = rules[i].Split(',');
                    //On cherche le jour actuelle dans les termes de la regle
                    foreach (string s in rule)
                    {
                        // Matching is by substring against English day names such as "Monday".
                        // "Mon" matches too, and an empty term matches every day.
                        if (date.DayOfWeek.ToString().Contains(s))
                        {
                            //on recupere en heures et minutes,
                            //le debut et la fin de l'activite de la regle.
                            string[] begin_hour = rule[0].Split(':');
                            // Hours or minutes out of range make the DateTime constructor throw,
                            // and the exception propagates to ProcessFrame.
                            string[] end_hour = rule[1].Split(':');

                            //on met en format DateTime pour comparaison
                            DateTime begin = new DateTime(date.Year, date.Month, date.Day, Convert.ToInt32(begin_hour[0]), Convert.ToInt32(begin_hour[1]), 0);
                            // Both bounds fall on today's date, so a window whose end is earlier
                            // than its start, such as 22:00 to 06:00, never matches.
                            DateTime end = new DateTime(date.Year, date.Month, date.Day, Convert.ToInt32(end_hour[0]), Convert.ToInt32(end_hour[1]), 0);

                            //Si l activite est en cours dans la regle courante
                            if (DateTime.Compare(begin, date) < 0 && DateTime.Compare(date, end) < 0)
                            {
                                // Bounds are exclusive, and the rule becomes active only strictly
                                // after the begin minute.
                                activeRuleId = i;
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        #endregion

        #region UI
        /// <summary>
        /// Shows at most one message at the top left, picked in priority order: the remaining
        /// delay, the object limit (out2 == 1), the license prompt (out2 == 2), then ALERT. It
        /// always adds a top-right "L" badge.
        /// </summary>
        public void SetOsd(Bitmap frame, string alert)
        {
            Color semit_color = Color.FromArgb(150, 255, 100, 100);
            if (_da.GetDelay() > 0)
            {
                MessageOsd(frame, "Wait: " + _da.GetDelay().ToString() + "s", 0.05f, 0.1f, 0.03f, semit_color, Color.Red);
            }
            else if (_outputs.out2 == 1)
            {
                MessageOsd(frame, "Objects > " + _maxObjectsNumber.ToString(), 0.05f, 0.1f, 0.03f, semit_color, Color.Red);
            }

            else if (_outputs.out2 == 2)
            {
                MessageOsd(frame, "Activate your license", 0.05f, 0.1f, 0.03f, semit_color, Color.Red);
            }
            else if (alert == "activity detected")
            {
                MessageOsd(frame, "ALERT", 0.05f, 0.1f, 0.03f, semit_color, Color.Red);
            }
            // The badge is green when _dai reports a license and red otherwise; _dai was created
            // by ProcessFrame before this call.
            if (_dai.m_bIsLicenseSet)
            {
                MessageOsd(frame, "L", 0.95f, 0.02f, 0.03f, Color.FromArgb(150, 0, 255, 0), Color.WhiteSmoke);
            }
            else
            {
                MessageOsd(frame, "L", 0.95f, 0.02f, 0.03f, Color.FromArgb(150, 255, 0, 0), Color.WhiteSmoke);
            }
           
        }

        /// <summary>
        /// Position and font size are fractions of the frame: p_x = 0.05 on a 640-pixel width gives
        /// x = 32, and size_font = 0.03 on a 480-pixel height gives 14 after truncation.
        /// </summary>
        public void MessageOsd(Bitmap frame, string message, float p_x, float p_y, float size_font, Color color_bg, Color color_text)
        {
            Graphics surface = Graphics.FromImage(frame);
            int x = (int)(p_x * frame.Width);
            int y = (int)(p_y * frame.Height);
            int sizeFont = (int)(size_font * frame.Height);

            // Frames shorter than 34 pixels give a size of 0, which the Font constructor rejects.
            Font drawFont = new Font("Arial", sizeFont);
            Point drawPoint = new Point(x, y);

            SizeF textSize = surface.MeasureString(message, drawFont);
            SolidBrush drawBrush; 
            
            SolidBrush bgBrush = new SolidBrush(color_bg);
            // The background box is sized to the measured text, so it fits any message length.
            surface.FillRectangle(bgBrush, new Rectangle(drawPoint, textSize.ToSize()));
            
            drawBrush = new SolidBrush(Color.WhiteSmoke);
            
            surface.DrawString(message, drawFont, drawBrush, drawPoint);
             surface.Dispose();
            drawFont.Dispose();
            bgBrush.Dispose();
            drawBrush.Dispose();
        }

        /// <summary>
        /// Draws the fixed text "activity detected" in a red box when alert matches that text, and
        /// in a grey box otherwise.
        /// </summary>
        public void ProbaOsd(Bitmap frame, string alert)
        {
            Graphics surface = Graphics.FromImage(frame);
            int x = (int)(0.05f * frame.Width);
            int y = (int)(0.1f * frame.Height);
            int sizeFont = (int)(0.03f * frame.Height);
            int alpha = 150;

            Font drawFont = new Font("Arial", sizeFont);
            Point drawPoint = new Point(x, y);

            string message = "activity detected";

            SizeF textSize = surface.MeasureString(message, drawFont);
            SolidBrush drawBrush;

            if (alert == "activity detected")
            {
                surface.FillRectangle(new SolidBrush(Color.FromArgb(alpha,255, 100, 100)), new Rectangle(drawPoint, textSize.ToSize()));   
            }
            else
            {
                surface.FillRectangle(new SolidBrush(Color.FromArgb(alpha,125, 125, 125)), new Rectangle(drawPoint, textSize.ToSize()));
            }
            drawBrush = new SolidBrush(Color.WhiteSmoke);
            
            surface.DrawString(message, drawFont, drawBrush, drawPoint);
             surface.Dispose();
        }

        #endregion

        #region DAI Init - Release

        /// <summary>
        /// Runs on the worker thread with the frame copy from ProcessFrame. On success it hands the
        /// analyzed image and the message code in out2 to _da.
        /// </summary>
        public void DoDetection(object frame)
        {
            // Any exception ends the worker silently, and the next ProcessFrame call starts a new
            // one.
            try
            {
                if (_dai != null)
                {
                    Bitmap img = (Bitmap)frame;
                    if (_da != null)
                    {
                        // Tells the tracker whether the dialog is in configuration mode.
                        _options.config = _da.IsConfiguring() ? 1 : 0;
                    }
                    _options.framePeriod = 0;
                    if (!_da.IsConfiguring())
                    {
                        // The mask contour and fences are drawn onto the copy before analysis, so
                        // the image passed to DAI_GetActivity carries them.
                        _da.DrawMaskContour(ref img);
                        _da.DrawFences(ref img);
                    }
                    // Each call receives a fresh clone of the mask.
                    if (_da != null && _dai.DAI_GetActivity(img, (Bitmap)_da.GetMask().Clone(), ref _options, ref _outputs))
                    {
                        _da.UpdateFrame(img);
                        _da.UpdateMessageType(_outputs.out2);
                    }
                }
            }
            catch{}
        }
        #endregion

        #region IO
        #region Configuration File Read/Write
        /// <summary>
        /// Serializes the settings as '|'-separated fields: index 0 is the DA_OPTIONS marker and
        /// indexes 1 to 30 hold the values. The getter writes the fields in the same order the
        /// setter reads them, so the string round-trips.
        /// </summary>
        public string Configuration
        {
            set
            {
                // The marker may appear anywhere in the value; any other string loads the defaults
                // below.
                if(value.Contains("DA_OPTIONS"))
                {
                    // Fewer than 31 fields make the indexing throw. A '|' inside a field shifts
                    // every later field.
                    string[] DA_config_liste = value.Split('|');
                    _rulesActive = Convert.ToBoolean(DA_config_liste[1].ToLower());
                    // _rawrecords is read here and again from index 27, and the later value wins.
                    _rawrecords = Convert.ToInt32(DA_config_liste[2]);
                    _list_schedule = DA_config_liste[3];
                    _polygon = DA_config_liste[4];
                    _actions = DA_config_liste[5];
                    _shade = Convert.ToBoolean(DA_config_liste[6].ToLower());
                    _smoothing = Convert.ToBoolean(DA_config_liste[7].ToLower());
                    _betterAspect = Convert.ToBoolean(DA_config_liste[8].ToLower());
                    _filtering = Convert.ToBoolean(DA_config_liste[9].ToLower());
                    _gain = Convert.ToInt32(DA_config_liste[10]);
                    _perspective = Convert.ToInt32(DA_config_liste[11]);
                    _resolution = Convert.ToInt32(DA_config_liste[12]);
                    _alertThreshold = Convert.ToInt32(DA_config_liste[13]);
                    _alertDelay = Convert.ToInt32(DA_config_liste[14]);

                    _maxInActiveLifeTime = Convert.ToInt32(DA_config_liste[15]);
                    _minActiveLifeTime = Convert.ToInt32(DA_config_liste[16]);
                    _minAmplitude = Convert.ToInt32(DA_config_liste[17]);
                    _maxObjectsNumber = Convert.ToInt32(DA_config_liste[18]);
                    _startCalibration = Convert.ToInt32(DA_config_liste[19]);
                    _stopCalibration = Convert.ToInt32(DA_config_liste[20]);
                    _activeCalibration = Convert.ToInt32(DA_config_liste[21]);
                    _levelCalibration = Convert.ToInt32(DA_config_liste[22]);
                    _fileIdCalibration = Convert.ToInt32(DA_config_liste[23]);

                    _pedestrianMaxHeight = Convert.ToInt32(DA_config_liste[24]);
                    _pedestrianMinHeight = Convert.ToInt32(DA_config_liste[25]);
                    _displayTrackerInfo = Convert.ToInt32(DA_config_liste[26]);
                    _rawrecords = Convert.ToInt32(DA_config_liste[27]);

                    _fences = DA_config_liste[28];
                    _calibMarkers = DA_config_liste[29];
                    _cameraId = DA_config_liste[30];
                }
                else
                {
                    // Defaults used when the string has no marker; _rawrecords is set to 1 and
                    // then to 0, so it ends at 0.
                    _rulesActive = false;
                    _rawrecords = 1;
                    _list_schedule = "";
                    _actions = "";
                    _polygon = "";
                    _shade = true;
                    _smoothing = true;
                    _betterAspect = true;
                    _filtering = true;
                    _gain = 150;
                    _perspective = 1;
                    _resolution = 2;
                    _alertThreshold = 100;
                    _alertDelay = 5;
                    _maxInActiveLifeTime = 1500;
                    _minActiveLifeTime = 1;
                    _minAmplitude = 10;
                    _maxObjectsNumber = 10;
                    _startCalibration = 0;
                    _stopCalibration = 0;
                    _activeCalibration = 0;
                    _levelCalibration = 3;
                    _fileIdCalibration = 0;
                    _pedestrianMaxHeight = 235;
                    _pedestrianMinHeight = 45;
                    _displayTrackerInfo = 0;
                    _rawrecords = 0;
                    _fences = "";
                    _calibMarkers = "";
                    _cameraId = "";
                }
                // Pushes the loaded values into _da. Mask, fences, markers and actions go through
                // their setter methods instead of the properties.
                if (_da != null)
                {
                    _da.CameraId = _cameraId;
                    _da.RulesActive = _rulesActive;
                    _da.RawRecords = _rawrecords;
                    _da.List_schedule = _list_schedule;
                    _da.Polygon = _polygon;
                    _da.Actions = _actions;
                    _da.Shade = _shade;
                    _da.Smoothing = _smoothing;
                    _da.BetterAspect = _betterAspect;
                    _da.Filtering = _filtering;
                    _da.Gain = _gain;
                    _da.Perspective = _perspective;
                    _da.Resolution = _resolution;
                    _da.AlertThreshold = _alertThreshold;
                    _da.AlertDelay = _alertDelay;
                    _da.MaxInActiveLifeTime = _maxInActiveLifeTime;
                    _da.MinActiveLifeTime = _minActiveLifeTime;
                    _da.MinAmplitude = _minAmplitude;
                    _da.MaxObjectsNumber = _maxObjectsNumber;
                    _da.StartCalibration = _startCalibration;
                    _da.StopCalibration = _stopCalibration;
                    _da.ActiveCalibration = _activeCalibration;
                    _da.LevelCalibration = _levelCalibration;
                    _da.FileIdCalibration = _fileIdCalibration;
                    _da.PedestrianMaxHeight = _pedestrianMaxHeight;
                    _da.PedestrianMinHeight = _pedestrianMinHeight;
                    _da.DisplayTrackerInfo = _displayTrackerInfo;
                    _da.RawRecords = _rawrecords;
                    _da.SetMask(_polygon);
                    _da.SetFences(_fences);
                    _da.SetMarkers(_calibMarkers);
                    _da.SetActions(_actions);
                    _da.InitDelay(_startDelay);
                }
                // Rebuilds _options from the loaded fields so the next detection uses them.
                SetTrackerOptions();
            }
            get
            {
                // Bools are written as True or False, and the setter lowercases them before
                // converting.
                return "DA_OPTIONS|" +
                        _rulesActive + '|' +
                        _rawrecords + '|' +
                        _list_schedule + '|' +
                        _polygon + '|' +
                        _actions + '|' +
                        _shade + '|' +
                        _smoothing + '|' +
                        _betterAspect + '|' +
                        _filtering + '|' +
                        _gain + '|' +
                        _perspective + '|' +
                        _resolution + '|' +
                        _alertThreshold + '|' +
                        _alertDelay + '|' +
                        _maxInActiveLifeTime + '|' +
                        _minActiveLifeTime + '|' +
                        _minAmplitude + '|' +
                        _maxObjectsNumber + '|' +
                        _startCalibration + '|' +
                        _stopCalibration + '|' +
                        _activeCalibration + '|' +
                        _levelCalibration + '|' +
                        _fileIdCalibration + '|' +
                        _pedestrianMaxHeight + '|' +
                        _pedestrianMinHeight + '|' +
                        _displayTrackerInfo + '|' +
                        _rawrecords + '|' +
                        _fences + '|' +
                        _calibMarkers + '|' +
                        _cameraId;
            }
        }
        #endregion

        #region Configuration Panel
        /// <summary>
        /// Loads the current settings into _da, shows its dialog and, on OK, copies the edited
        /// values back. It returns the Configuration string, which stays unchanged when the dialog
        /// is cancelled.
        /// </summary>
        public string Configure()
        {
            if (_da != null)
            {
                _da.CameraId = _cameraId;
                _da.RulesActive = _rulesActive;
                _da.RawRecords = _rawrecords;
                _da.List_schedule = _list_schedule;
                _da.Polygon = _polygon;
                _da.Fences = _fences;
                _da.CalibMarkers = _calibMarkers;
                _da.Actions = _actions;
                _da.Shade = _shade;
                _da.Smoothing = _smoothing;
                _da.BetterAspect = _betterAspect;
                _da.Filtering = _filtering;
                _da.Gain = _gain;
                _da.Perspective = _perspective;
                _da.Resolution = _resolution;
                _da.AlertThreshold = _alertThreshold;
                _da.AlertDelay = _alertDelay;
                _da.MaxInActiveLifeTime = _maxInActiveLifeTime;
                _da.MinActiveLifeTime = _minActiveLifeTime;
                _da.MinAmplitude = _minAmplitude;
                _da.MaxObjectsNumber = _maxObjectsNumber;
                _da.StartCalibration = _startCalibration;
                _da.StopCalibration = _stopCalibration;
                _da.ActiveCalibration = _activeCalibration;
                _da.LevelCalibration = _levelCalibration;
                _da.FileIdCalibration = _fileIdCalibration;
                _da.PedestrianMaxHeight = _pedestrianMaxHeight;
                _da.PedestrianMinHeight = _pedestrianMinHeight;
                _da.DisplayTrackerInfo = _displayTrackerInfo;
                _da.RawRecords = _rawrecords;

                // _options matches the fields before the dialog opens, and EvtAlgoChanged can
                // update both while it is open.
                SetTrackerOptions();
            }

            if (_da.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _cameraId = _da.CameraId;
                _rulesActive = _da.RulesActive;
                _rawrecords = _da.RawRecords;
                _list_schedule = _da.List_schedule;
                _polygon = _da.Polygon;
                _fences = _da.Fences;
                _calibMarkers = _da.CalibMarkers;
                _actions = _da.Actions;
                _shade = _da.Shade;
                _smoothing = _da.Smoothing;
                _betterAspect = _da.BetterAspect;
                _filtering = _da.Filtering;
                _gain = _da.Gain;
                _perspective = _da.Perspective;
                _resolution = _da.Resolution;
                _alertThreshold = _da.AlertThreshold;
                _alertDelay = _da.AlertDelay;
                _maxInActiveLifeTime = _da.MaxInActiveLifeTime;
                _minActiveLifeTime = _da.MinActiveLifeTime;
                _minAmplitude = _da.MinAmplitude;
                _maxObjectsNumber = _da.MaxObjectsNumber;
                _startCalibration = _da.StartCalibration;
                _stopCalibration = _da.StopCalibration;
                _activeCalibration = _da.ActiveCalibration;
                _levelCalibration = _da.LevelCalibration;
                _fileIdCalibration = _da.FileIdCalibration;
                _pedestrianMaxHeight = _da.PedestrianMaxHeight;
                _pedestrianMinHeight = _da.PedestrianMinHeight;
                _displayTrackerInfo = _da.DisplayTrackerInfo;
                _rawrecords = _da.RawRecords;
                
            
                // Aborting the running worker means the next ProcessFrame starts a fresh one.
                // _options is rebuilt only by the next SetTrackerOptions call.
                if (_processor != null)
                    _processor.Abort();
            }

            return Configuration;
        }
        #endregion

        #endregion

        #region VM lib methods

        /// <summary>
        /// Suppressing finalization stops the finalizer from running Dispose(false) after a full
        /// dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call does any work, and only an explicit Dispose runs EndDAI.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    EndDAI();
                }

                // Set even when EndDAI returned early, so a later Dispose does not retry the
                // close.
                _disposed = true;
            }
        }


        /// <summary>
        /// Release all the resources used by DAI
        /// </summary>
        private void EndDAI()
        {
            // Exceptions during shutdown are swallowed.
            try
            {
                if (_dai != null && _dai.DAIInited)
                {
                    // The flag is cleared before the worker is stopped, so this block runs once
                    // per initialization.
                    _dai.DAIInited = false;
                    if (_processor != null)
                        _processor.Abort();
                    //// Wait for _processor to be dead
                    int i = 0;
                    // Polls up to five times, 200 ms apart, about one second in total. If the
                    // worker is still alive, it returns without DAI_close and leaves _dai set.
                    while (_processor != null && _processor.IsAlive)
                    {
                        i++;
                        System.Threading.Thread.Sleep(200);
                        if (i >= 5)
                            return;
                    }
                    // Close DAI
                    if (_dai.DAI_close())
                        _dai = null;
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Runs only when Dispose was never called, and it leaves DAI open.
        /// </summary>
        ~Main()
        {
            Dispose(false);
        }
        #endregion
    }
}
