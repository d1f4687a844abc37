/*
 * Wraps a native image-analysis library through P/Invoke and keeps a background thread that prunes
 * aged recording folders. The constructor opens a native session, applies a licence read under a
 * fixed key, selects the PLAYONCE process type and starts the pruning thread. Callers then pass a
 * frame bitmap, a mask bitmap and a parameter block to DAI_GetActivity. It locks both bitmaps and
 * hands their pixel pointers to the native frame call. It then reads four integers into a shared
 * field and copies them to the caller. DAI_close stops the thread and closes the session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Drawing.Imaging;
using System.IO;
using license;

namespace dai_lib_wrapper
{
    public class DAI
    {
        #region dll imports
        [DllImport("sda_lib_101.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr DAI_Init();
        [DllImport("sda_lib_101.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern bool DAI_Close(IntPtr iNumSession);
        [DllImport("sda_lib_101.dll", CallingConvention = CallingConvention.Cdecl)]
        unsafe static extern bool DAI_setFrame(IntPtr iNumSession, ref DAI_PARAMETERS processOptions, int* ptrIn, int* ptrMask, int width, int height);
        [DllImport("sda_lib_101.dll", CallingConvention = CallingConvention.Cdecl)]
        unsafe static extern bool DAI_getProcessResults(IntPtr iNumSession, DAI_OUTPUT* outputs);
        [DllImport("sda_lib_101.dll", CallingConvention = CallingConvention.Cdecl)]
        unsafe static extern bool DAI_SetLicence(IntPtr iNumSession, int type, char* ac, char* lk, ref bool isLicenseSet);
        [DllImport("kernel32")]
        static extern Int32 GetPrivateProfileString(String Section, String Key, String Default, StringBuilder RetVal, Int32 Size, String FilePath);
        [DllImport("kernel32")]
        static extern long WritePrivateProfileString(string Section, string Key, string Value, string FilePath);
        #endregion dll imports

        #region Structures
        /// <summary>
        /// Output block the native results call writes into. The four ints are laid out in
        /// declaration order, so the field order must match the native side.
        /// </summary>
        public struct DAI_OUTPUT
        {
            public int out1;
            public int out2;
            public int out3;
            public int out4;
        };

        /// <summary>
        /// Passed by reference to the native frame call. Structs default to sequential layout, so
        /// adding, removing or reordering fields changes what the native code reads. The ByValTStr
        /// attribute embeds cameraId as a fixed 256-character buffer inside the struct.
        /// </summary>
        public struct DAI_PARAMETERS
        {
            public int processType;
            public int resolution;
            public int learningRate;
            public int smoothing;
            public int betterAspect;
            public int shade;
            public int gain;

            public int maxObjectsNumber;
            public int minAmplitude;
            public int minActiveLifeTime;
            public int maxInActiveLifeTime;

            public int activeCalibration;

            public int levelCalibration;
            public int fileIdCalibration;

            public int pedestrianMaxHeight;
            public int pedestrianMinHeight;

            public int displayTrackerInfo;

            public int config;
            public int rawrecords;
            public int antirebond;
            public int framePeriod;

            /// <summary>
            /// nbFences is followed by eight x/y pairs and then eight cx/cy pairs, all plain ints
            /// in a fixed order.
            /// </summary>
            public int  nbFences;
            public int x1;
            public int y1;
            public int x2;
            public int y2;
            public int x3;
            public int y3;
            public int x4;
            public int y4;
            public int x5;
            public int y5;
            public int x6;
            public int y6;
            public int x7;
            public int y7;
            public int x8;
            public int y8;

	        public int cx1, cy1, cx2, cy2, cx3, cy3, cx4, cy4;
	        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
	        public string cameraId;
        };
        #endregion Structures

        #region Public Fields
        /// <summary>
        /// The value -1 marks a session that was never opened. The constructor and DAI_close both
        /// compare against it.
        /// </summary>
        public IntPtr m_iNumSession = new IntPtr(-1);
        #endregion Public Fields

        #region Private Fields
        /// <summary>
        /// Shared buffer filled by DAI_getProcessResults_. DAI_GetActivity copies it out right
        /// after each call, so a later call overwrites the earlier result.
        /// </summary>
        private DAI_OUTPUT m_daiOut = new DAI_OUTPUT();
        #endregion Private Fields

        #region Public Constructors
        public DAI()
        {
            // Every later step in the constructor, including the cleanup thread and DAIInited,
            // runs only if the native init returned a handle other than -1.
            m_iNumSession = DAI_Init();
            if(m_iNumSession != new IntPtr(-1))
            {
                bool isLicenseSet = false;
                string ac = "";
                // Colons are stripped from the stored key before it is handed to the native
                // licence call.
                string lk = license.License.ReadRegeditKey("license_key_play1").Replace(":", "");

                DAI_SetLicence_(m_iNumSession, 8, ac, lk, ref isLicenseSet);
                // Only the flag written back by the native call is kept. The call's own return
                // value is not stored.
                m_bIsLicenseSet = isLicenseSet;
                m_iProcessType = (int)ProcessType.PLAYONCE;

                // The thread is marked as a background thread before Start, so it does not keep
                // the process alive on exit.
                _cleanupThread = new Thread(new ParameterizedThreadStart(DeleteOldFiles));

                _cleanupThread.Name = "DeleteOldFiles";

                _cleanupThread.IsBackground = true;

                _cleanupThread.Start();

                DAIInited = true;
            }
        }

		public bool DAI_close()
		{
			if (_cleanupThread != null)
				_cleanupThread.Abort();
			// When init failed there is no native session to close, so this reports success
			// without calling the library.
			return (m_iNumSession == new IntPtr(-1) ? true : DAI_Close(m_iNumSession));
		} // DAI_close()

        unsafe public void DAI_getProcessResults_(IntPtr numSession)
        {
            // Pinning m_daiOut keeps the garbage collector from moving it while native code writes
            // through the pointer.
            fixed(DAI_OUTPUT* pOutPut = &m_daiOut)
            {
                DAI_getProcessResults(numSession, pOutPut);
            }
        }

        unsafe public bool DAI_setFrame_(IntPtr numSession, ref DAI_PARAMETERS opts, Bitmap img, Bitmap mask)
        {
            bool retVal = true;
            // Both bitmaps are locked in their own pixel formats. Scan0 is the address of the
            // first scan line, and it stays valid only until UnlockBits.
            BitmapData _daiBmpData = img.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadWrite, img.PixelFormat);
            BitmapData _maskBmpData = mask.LockBits(new Rectangle(0, 0, mask.Width, mask.Height), ImageLockMode.ReadWrite, mask.PixelFormat);
            // Any processType the caller set is overwritten with the value chosen in the
            // constructor.
            opts.processType = m_iProcessType;
            retVal = DAI_setFrame(numSession, ref opts, (int*)_daiBmpData.Scan0, (int*)_maskBmpData.Scan0, img.Width, img.Height);
            // Unlocking happens only after the native call returns, because the library reads
            // pixels through the locked pointers.
            img.UnlockBits(_daiBmpData);
            mask.UnlockBits(_maskBmpData);
            return retVal;
        }

        unsafe public bool DAI_SetLicence_(IntPtr numSession, int type, string ac, string lk, ref bool bIsLicenseSet)
        {
            bool retVal = false;
            // Each string is copied into unmanaged memory as ANSI bytes, and that address is
            // passed on to the native call.
            char* pAc = (char*)(Marshal.StringToHGlobalAnsi(ac));
            char* pLk = (char*)(Marshal.StringToHGlobalAnsi(lk));
            retVal = DAI_SetLicence(numSession, type, pAc, pLk, ref bIsLicenseSet);
            return retVal;
        }

        /// <summary>
        /// Returns false, leaving outputs untouched, when the session was never initialised or the
        /// native frame call fails. On success, outputs holds a copy of the shared buffer.
        /// </summary>
        public bool DAI_GetActivity(Bitmap img, Bitmap mask, ref DAI_PARAMETERS options, ref DAI_OUTPUT outputs)
        {
            if (DAIInited)
            {
                if (DAI_setFrame_(m_iNumSession, ref options, img, mask))
                {
                    DAI_getProcessResults_(m_iNumSession);
                    outputs = m_daiOut;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        #endregion Public Methods

        /// <summary>
        /// Values are 0, 1 and 2. The constructor stores PLAYONCE, which is 1.
        /// </summary>
        public enum ProcessType
        {
            STATISTIC=0,
            PLAYONCE,
            DETECTOR
        };

        public bool m_bIsLicenseSet;
        public int m_iProcessType = -1;
        public bool DAIInited;


        #region Slot cleaning

        private Thread _cleanupThread;

        /// <summary>
        /// Runs forever on the cleanup thread. Each pass reads settings from a relative ini path,
        /// which resolves against the current working directory. It then visits every slot folder
        /// under recordPath and every subfolder inside each slot.
        /// </summary>
        public void DeleteOldFiles(object o)
        {
            StringBuilder recordPath = new StringBuilder(2048);
            StringBuilder nbHoursRecording = new StringBuilder(2048);

            // The ini file is reread on every pass, so path or hour changes take effect without a
            // restart. A pass is skipped while either value is empty or the hours are no whole
            // number.
            int hours;
            while (true)
            {
                Thread.Sleep(1000);

                DAI.GetPrivateProfileString("GENERAL", "recordPath", "", recordPath, 2048, "./plugins/PlayOnce.exe.ini");
                if (string.IsNullOrEmpty(recordPath.ToString()))
                {
                    continue;
                }
                DAI.GetPrivateProfileString("GENERAL", "nbHoursRecording", "", nbHoursRecording, 2048, "./plugins/PlayOnce.exe.ini");
                if (!int.TryParse(nbHoursRecording.ToString(), out hours))
                {
                    continue;
                }

                List<string> slots = new List<string>();
                // If the record folder cannot be listed, the helper returns false and slots stays
                // empty, so the pass does nothing.
                s_enumerate_directories(ref slots, recordPath.ToString());
                foreach (string slot in slots)
                {
                    List<string> dirs = new List<string>();
                    s_enumerate_directories(ref dirs, slot);
                    foreach(string dir in dirs)
                    {
                        // There is a half-second pause per folder, so a pass over 20 folders takes
                        // at least 10 seconds.
                        Thread.Sleep(500);
                        delete_if_too_old(dir, dir_name(dir, slot), hours);
                    }
                }
            }
        }

        string dir_name(string dir_path, string root_path)
        {
            // Strips the root and the platform's separator to leave only the leaf folder name. The
            // name is unchanged if the prefix does not match exactly.
            return dir_path.Replace(root_path + Path.DirectorySeparatorChar, @"");
        }

        /// <summary>
        /// On success the caller's list is replaced with the direct subfolders of path. On any
        /// exception the list keeps its previous contents and false is returned.
        /// </summary>
        bool s_enumerate_directories(ref List<string> list, string path)
        {
            try
            {
                list = new List<string>(Directory.EnumerateDirectories(path));
                return true;
            }
            catch
            {
                return false;
            }
        }

        System.DateTime time_t_to_datetime(int time_t)
        {
            // The value is read as seconds after 1970-01-01 with an unspecified kind. For example,
            // 86400 gives 1970-01-02 00:00.
            return new DateTime(1970, 1, 1).AddSeconds(time_t);
        }

        bool delete_if_too_old(string dir_to_delete, string dir, int maxHours)
        {
            // The folder name must be an integer count of seconds since 1970, else the folder is
            // kept. It is read as UTC and shifted to local time before being compared with the
            // local clock.
            int seconds;
            if (!int.TryParse(dir, out seconds))
                return false;
            System.TimeSpan span = (System.DateTime.Now - time_t_to_datetime(seconds).ToLocalTime());
            // Age in hours counts days, hours and minutes but drops seconds. For example, 2 days 3
            // hours 30 minutes gives 48 + 3 + 0.5 = 51.5, which is deleted when maxHours is 50. An
            // age exactly equal to maxHours is kept.
            if (span.Days*24 +span.Hours + (double)span.Minutes/60>maxHours)
            {
                try
                {
                    Directory.Delete(dir_to_delete, true);
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        bool delete_if_too_few_elements(string rootpath, string dir, int minelements)
        {
            // The folder name is converted with Convert.ToInt32, and the result is compared with
            // the local clock without a UTC shift.
            System.TimeSpan span = (System.DateTime.Now - time_t_to_datetime(Convert.ToInt32(dir)));
            // A folder 30 seconds old or younger returns true and is left alone. Older folders are
            // checked and return false whether or not they were deleted.
            if (span.TotalSeconds>30)
            {
                try
                {
                    List<string> files = new List<string>(Directory.EnumerateFiles(rootpath + @"\" + dir));
                    // The folder is deleted when it holds fewer than twice minelements files. For
                    // example, minelements 5 deletes a folder with 9 files and keeps one with 10.
                    if (files.Count < minelements * 2)
                    {
                        Directory.Delete(rootpath + @"\" + dir, true);
                    }
                }
                catch
                {
                    return false;
                }
                return false;
            }
            return true;
        }

        #endregion Slot cleaning
    }
}
