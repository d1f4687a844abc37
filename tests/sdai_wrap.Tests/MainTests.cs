/*
 * Drives Main through its configuration string, its dialog and its frames. Full sets every field
 * away from its default. The Settings helper edits single fields by index: 1 rules active, 3
 * schedule, 4 mask polygon, 5 action folders, 14 alert delay, 18 maximum objects, 27 raw records.
 * Frames hold rectangular blobs, and moving a blob between frames is the activity the tests
 * expect. Main reports the last detection that finished, so each expected report is looked for on
 * the moved frame or the one after.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DA;
using Plugins;
using Xunit;
using static sdai_wrap.Tests.Frames;

namespace sdai_wrap.Tests
{
    /// <summary>
    /// Main as the host drives it: Configuration, Configure, ProcessFrame and Alert.
    /// </summary>
    public class MainTests
    {
        /// <summary>
        /// Here and There lie 60 pixels apart on one row. Below and BelowThere repeat them 120
        /// pixels lower, so two-blob cases move both blobs together.
        /// </summary>
        static readonly Rectangle Here = new Rectangle(40, 40, 40, 40), There = new Rectangle(100, 40, 40, 40);
        static readonly Rectangle Below = new Rectangle(40, 160, 40, 40), BelowThere = new Rectangle(100, 160, 40, 40);
        /// <summary>
        /// Day names in DayOfWeek spelling, the form the rule editor writes.
        /// </summary>
        static readonly string Today = DateTime.Now.DayOfWeek.ToString(), Tomorrow = DateTime.Now.AddDays(1).DayOfWeek.ToString();

        /// <summary>Every field away from its default.</summary>
        const string Full = "DA_OPTIONS|True|0|&08:00,18:00,Monday,OnActivity&20:00,22:00,Sunday|10,10;200,10;200,200;|/tmp/a;/tmp/b"
            + "|False|True|False|True|120|50|3|80|7|1200|2|12|4|0|0|1|5|9|200|40|1|0|250,500;750,500;|250,250;500,500;|cam7";

        static T Control<T>(ConfigureDA dialog, string name)
        {
            // Reads a private control field by name. A renamed field makes GetField return null,
            // and the test then throws NullReferenceException.
            return (T)typeof(ConfigureDA).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
        }

        /// <summary>Width of the status box drawn at (0.05, 0.1) of the frame, 0 when none.</summary>
        static int StatusWidth(Bitmap frame)
        {
            // Scans row 24 from x 16 while pixels are clearly red, with R above G + 50. For
            // example, red from 16 through 75 gives 60. These are 0.05 and 0.1 of the 320x240 test
            // frames.
            int x = 16;
            while (x < frame.Width && frame.GetPixel(x, 24).R > frame.GetPixel(x, 24).G + 50)
                x++;
            return x - 16;
        }

        static int TextWidth(string text)
        {
            // No status text means no box, which matches StatusWidth's 0.
            if (text == "")
                return 0;
            using (Bitmap frame = Frame())
            using (Graphics g = Graphics.FromImage(frame))
                return g.MeasureString(text, new Font("Arial", 7)).ToSize().Width;
        }

        [Fact]
        public void ConfigurationRoundTripsEveryField()
        {
            // Full must come back character for character, so every field is parsed and written
            // back in the same order and format.
            using (Main main = new Main())
            {
                main.Configuration = Full;
                Assert.Equal(Full, main.Configuration);
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("not settings")]
        public void AnUntaggedConfigurationRestoresTheDefaults(string value)
        {
            using (Main main = new Main())
            {
                // Full goes in first, so a reset that kept old values would show.
                main.Configuration = Full;
                main.Configuration = value;
                Assert.Equal(Defaults, main.Configuration);
            }
        }

        [Fact]
        public void ConfigureOkReturnsTheDialogsValuesWithTheRuleItsEditorWrote()
        {
            using (Main main = new Main())
            {
                main.Configuration = Full;
                // The rule built in the dialog covers all of today and wants activity.
                string settings = Configure(main, DialogResult.OK, dialog =>
                {
                    Control<DateTimePicker>(dialog, "_begin").Value = DateTime.Today;
                    Control<DateTimePicker>(dialog, "_end").Value = DateTime.Today.AddMinutes(23 * 60 + 59);
                    CheckedListBox days = Control<CheckedListBox>(dialog, "_days");
                    days.SetItemChecked(days.Items.IndexOf(Today), true);
                    Control<CheckBox>(dialog, "_onActivity").Checked = true;
                    Control<Button>(dialog, "_addRule").PerformClick();
                });

                string schedule = "&08:00,18:00,Monday,OnActivity&20:00,22:00,Sunday&00:00,23:59," + Today + ",OnActivity";
                // The new rule is appended after the existing ones, so only the schedule field
                // changes.
                Assert.Equal(Full.Replace("&20:00,22:00,Sunday", "&20:00,22:00,Sunday&00:00,23:59," + Today + ",OnActivity"), settings);
                int rule = -1;
                Assert.True(main.IsInARuleInterval(schedule, ref rule));
                // The rule added in the dialog is the one expected to hold, reported as 3.
                Assert.Equal(3, rule);
                Assert.True(main.IsOnActivityMode(schedule, rule));
            }
        }

        [Fact]
        public void ConfigureCancelKeepsTheSettingsButNotTheEditsAlreadySentToDetection()
        {
            using (Main main = new Main())
            {
                main.Configuration = Full;
                string settings = Configure(main, DialogResult.Cancel, dialog =>
                {
                    // The actions box raises no change event, so its edit is dropped on Cancel.
                    // The number box raises one while the dialog is visible, so 3 has already
                    // reached Main and stays.
                    dialog.Actions = "/tmp/elsewhere";
                    dialog.MaxObjectsNumber = 3;
                });
                Assert.Equal(Full.Replace("|12|4|", "|12|3|"), settings);
            }
        }

        [Theory]
        [InlineData(1, "10", "5", "0", "Wait: 5s")]
        [InlineData(1, "10", "0", "0", "Activate your license")]
        [InlineData(2, "1", "0", "0", "Objects > 1")]
        [InlineData(1, "10", "0", "1", "")]
        public void MovedBlobsRaiseActivityAndTheFrameCarriesItsStatus(int blobs, string maxObjects, string alertDelay, string rawRecords, string status)
        {
            using (Main main = new Main())
            {
                // In the cases, a delay of 5 shows "Wait: 5s" after the alert starts it. Two blobs
                // against a limit of 1 show "Objects > 1". Raw records 1 draws no status box.
                main.Configuration = Settings(f => { f[18] = maxObjects; f[14] = alertDelay; f[27] = rawRecords; });
                Rectangle[] here = blobs == 1 ? new[] { Here } : new[] { Here, Below };
                Rectangle[] there = blobs == 1 ? new[] { There } : new[] { There, BelowThere };
                Bitmap result;
                // Two identical frames come first, so a still scene precedes the move.
                Assert.Equal("", Feed(main, Frame(here)));
                Assert.Equal("", Feed(main, Frame(here)));
                // Main reads the last detection that finished: the move shows on its frame or the next.
                string moved = Feed(main, Frame(there));
                Assert.Contains("activity detected", new[] { moved, Feed(main, Frame(here), out result) });

                // The status box must be exactly as wide as its text.
                Assert.Equal(TextWidth(status), StatusWidth(result));
                // The "L" box: red, since the engine refuses every licence.
                Color licence = result.GetPixel(308, 6);
                // The empty-status case, raw records, draws no licence box either.
                Assert.Equal(status != "", licence.R > 100 && licence.G < 50);
            }
        }

        [Fact]
        public void TheMaskKeepsABlobMovingOutsideItFromRaisingActivity()
        {
            using (Main main = new Main())
            {
                // The left half of the 480x360 panel, so the left half of the frame.
                main.Configuration = Settings(f => f[4] = "0,0;240,0;240,360;0,360;");
                // right lies inside the mask, which ends at x 240, and further lies past it.
                // Alternating them moves a blob across the mask edge, and no activity is reported.
                Rectangle right = new Rectangle(200, 40, 40, 40), further = new Rectangle(260, 40, 40, 40);
                Assert.Equal("", Feed(main, Frame(right)));
                Assert.Equal("", Feed(main, Frame(further)));
                Assert.Equal("", Feed(main, Frame(right)));
                Assert.Equal("", Feed(main, Frame(further)));
            }
        }

        [Fact]
        public void OutsideEveryRuleTheFrameIsReturnedUntouchedAndNotAnalysed()
        {
            using (Main main = new Main())
            {
                // Rules are active but the only rule is on tomorrow, so none holds now.
                main.Configuration = Settings(f => { f[1] = "True"; f[3] = "&00:00,23:59," + Tomorrow + ",OnActivity"; });
                foreach (Rectangle blob in new[] { Here, There, Here })
                {
                    Bitmap frame = Frame(blob), result;
                    Assert.Equal("", Feed(main, frame, out result));
                    // The same instance, not a copy, shows the frame came straight back.
                    Assert.Same(frame, result);
                }
            }
        }

        [Theory]
        [InlineData(false, false, "no activity detected")]
        [InlineData(true, false, "")]
        [InlineData(false, true, "no activity detected")]
        public void ANoActivityRuleReportsWhenItsIntervalEndsWithoutActivity(bool move, bool activityRuleFollows, string report)
        {
            using (Main main = new Main())
            {
                // A no-activity rule, without OnActivity, covering all of today.
                main.Configuration = Settings(f => { f[1] = "True"; f[3] = "&00:00,23:59," + Today; });
                Assert.Equal("", Feed(main, Frame(Here)));
                Assert.Equal("", Feed(main, Frame(Here)));
                Assert.Equal("", Feed(main, Frame(move ? There : Here)));
                Assert.Equal("", Feed(main, Frame(Here)));

                // The interval ends: no rule holds now any more, or an activity rule follows at once.
                main.Configuration = Settings(f => { f[1] = "True"; f[3] = "&00:00,23:59," + (activityRuleFollows ? Today + ",OnActivity" : Tomorrow); });
                // The report comes on the first frame after the change. A move during the interval
                // suppresses it, and a following activity rule does not.
                Assert.Equal(report, Feed(main, Frame(Here)));
                if (activityRuleFollows)
                {
                    string moved = Feed(main, Frame(There));
                    Assert.Contains("activity detected", new[] { moved, Feed(main, Frame(Here)) });
                }
            }
        }

        [Fact]
        public void AnAlertInsideTheDelayIsHeldBackAndOnlyThePassingOneSavesItsSnapshot()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (Main main = new Main())
            {
                // A 60 s delay, so the second move falls inside it.
                main.Configuration = Settings(f => { f[5] = folder; f[14] = "60"; });
                Assert.Equal("", Feed(main, Frame(Here)));
                Assert.Equal("", Feed(main, Frame(Here)));
                string moved = Feed(main, Frame(There));
                Assert.Contains("activity detected", new[] { moved, Feed(main, Frame(Here)) });
                // One JPEG in the folder, named with the alert text.
                Assert.Single(Directory.GetFiles(folder, "*activity detected.jpg"));

                // A move within the delay reports nothing and saves no file.
                Assert.Equal("", Feed(main, Frame(There)));
                Assert.Single(Directory.GetFiles(folder));
            }
            // Removed only after Main is disposed, outside the using block.
            Directory.Delete(folder, true);
        }
    }
}
