/*
 * Checks the background run that deletes recording folders older than the configured hours,
 * started by a DAI or a Main, and that it stops once its owner is closed or disposed. Frames
 * helpers build a records folder and recordings of a given age in hours. Dispose puts back the
 * working directory and deletes any other directory a test switched to.
 */
using System;
using System.IO;
using System.Threading;
using dai_lib_wrapper;
using Plugins;
using Xunit;
using static sdai_wrap.Tests.Frames;

namespace sdai_wrap.Tests
{
    /// <summary>
    /// DAI's background thread that deletes old recordings, and its end with Main.Dispose.
    /// </summary>
    public class CleanupTests : IDisposable
    {
        /// <summary>
        /// Captured when xUnit creates the instance, once per test, before the test changes
        /// directory.
        /// </summary>
        readonly string _workingFolder = Environment.CurrentDirectory;

        public void Dispose()
        {
            string folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _workingFolder;
            // Deletes only a directory the test moved into, never the starting one.
            if (folder != _workingFolder)
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// A folder whose name is no count of seconds is kept, and hours that are no whole number
        /// delete nothing; neither ends the process.
        /// </summary>
        [Theory]
        [InlineData("1", true)]
        [InlineData("1.5", false)]
        public void RecordingsOlderThanTheLimitAreDeletedAndYoungerOnesKept(string hours, bool oldDeleted)
        {
            string records = RecordsFolder(hours);
            string old = Recording(records, 2), young = Recording(records, 0);
            string renamed = Directory.CreateDirectory(Path.Combine(records, "cam1", "renamed")).FullName;
            DAI dai = new DAI();
            // Waits up to 5 s. A missed deletion leaves deleted false instead of failing here, so
            // each case can expect either result.
            bool deleted = WaitUntil(() => !Directory.Exists(old), 5000);
            // One more second before closing gives the run time to act on the young and renamed
            // folders, so their survival is meaningful.
            Thread.Sleep(1000);
            dai.DAI_close();
            Assert.Equal(oldDeleted, deleted);
            Assert.True(Directory.Exists(young));
            Assert.True(Directory.Exists(renamed));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DisposeStopsTheDetectionAndTheCleanupThread(bool noFrameAnalysed)
        {
            string records = RecordsFolder();
            string first = Recording(records, 2);
            Main main = new Main();
            string tomorrow = DateTime.Now.AddDays(1).DayOfWeek.ToString();
            // With rules active and the only rule on tomorrow, no frame is analysed, yet the
            // deletion must still happen.
            main.Configuration = noFrameAnalysed ? Settings(f => { f[1] = "True"; f[3] = "&00:00,23:59," + tomorrow; }) : "";
            Feed(main, Frame());
            Assert.True(WaitUntil(() => !Directory.Exists(first), 5000));

            main.Dispose();
            // Made after Dispose with the same age. Its survival for 2.5 s shows no deletion run
            // is still going.
            string second = Recording(records, 2);
            Thread.Sleep(2500);
            Assert.True(Directory.Exists(second));
        }
    }
}
