using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DA;
using Plugins;
using Xunit;

// The tests change the working folder, where DAI reads its ini file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace sdai_wrap.Tests
{
    /// <summary>
    /// Frames, settings strings and host steps shared by the tests.
    /// </summary>
    static class Frames
    {
        /// <summary>What an untagged Configuration restores.</summary>
        public const string Defaults = "DA_OPTIONS|False|0||||True|True|True|True|150|1|2|100|5|1500|1|10|10|0|0|0|3|0|235|45|0|0|||";

        /// <summary>The defaults with some of the 30 fields changed.</summary>
        public static string Settings(Action<string[]> edit)
        {
            string[] fields = Defaults.Split('|');
            edit(fields);
            return string.Join("|", fields);
        }

        /// <summary>A black 320x240 24-bit frame with white blobs.</summary>
        public static Bitmap Frame(params Rectangle[] blobs)
        {
            Bitmap frame = new Bitmap(320, 240, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(frame))
            {
                g.Clear(Color.Black);
                foreach (Rectangle blob in blobs)
                    g.FillRectangle(Brushes.White, blob);
            }
            return frame;
        }

        /// <summary>
        /// Hands a frame over as the host does, reads Alert, and leaves the worker time to finish.
        /// </summary>
        public static string Feed(Main main, Bitmap frame, out Bitmap result)
        {
            result = main.ProcessFrame(frame);
            string alert = main.Alert;
            Thread.Sleep(400);
            return alert;
        }

        public static string Feed(Main main, Bitmap frame)
        {
            Bitmap result;
            return Feed(main, frame, out result);
        }

        /// <summary>
        /// Calls Configure as the host does; once the dialog shows, act runs on it and then
        /// closes it with the given result.
        /// </summary>
        public static string Configure(Main main, DialogResult close, Action<ConfigureDA> act)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                ConfigureDA dialog = Application.OpenForms.OfType<ConfigureDA>().FirstOrDefault();
                if (dialog == null || !dialog.Visible)
                    return;
                timer.Stop();
                act(dialog);
                dialog.DialogResult = close;
            };
            timer.Start();
            string settings = main.Configure();
            timer.Dispose();
            return settings;
        }

        /// <summary>
        /// A new working folder holding plugins/PlayOnce.exe.ini, whose recordPath is its records
        /// folder and nbHoursRecording the given hours. Returns the records folder.
        /// </summary>
        public static string RecordsFolder(string hours = "1")
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "plugins"));
            string records = Path.Combine(folder, "records");
            File.WriteAllText(Path.Combine(folder, "plugins", "PlayOnce.exe.ini"), "[GENERAL]\nrecordPath=" + records + "\nnbHoursRecording=" + hours + "\n");
            Environment.CurrentDirectory = folder;
            return records;
        }

        /// <summary>Makes records/slot/&lt;seconds since 1970, hours ago&gt;.</summary>
        public static string Recording(string records, int hoursAgo)
        {
            long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - hoursAgo * 3600;
            return Directory.CreateDirectory(Path.Combine(records, "cam1", seconds.ToString())).FullName;
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            for (int waited = 0; !condition() && waited < milliseconds; waited += 100)
                Thread.Sleep(100);
            return condition();
        }
    }
}
