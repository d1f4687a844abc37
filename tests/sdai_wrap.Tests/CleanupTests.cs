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
        readonly string _workingFolder = Environment.CurrentDirectory;

        public void Dispose()
        {
            string folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _workingFolder;
            if (folder != _workingFolder)
                Directory.Delete(folder, true);
        }

        [Fact]
        public void RecordingsOlderThanTheLimitAreDeletedAndYoungerOnesKept()
        {
            string records = RecordsFolder();
            string old = Recording(records, 2), young = Recording(records, 0);
            DAI dai = new DAI();
            bool deleted = WaitUntil(() => !Directory.Exists(old), 5000);
            Thread.Sleep(1000);
            dai.DAI_close();
            Assert.True(deleted);
            Assert.True(Directory.Exists(young));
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
            main.Configuration = noFrameAnalysed ? Settings(f => { f[1] = "True"; f[3] = "&00:00,23:59," + tomorrow; }) : "";
            Feed(main, Frame());
            Assert.True(WaitUntil(() => !Directory.Exists(first), 5000));

            main.Dispose();
            string second = Recording(records, 2);
            Thread.Sleep(2500);
            Assert.True(Directory.Exists(second));
        }
    }
}
