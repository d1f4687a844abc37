// Example host: does with the plug-in what a video surveillance host does, and no more.
// Run from its build folder: mono host.exe [--settings FILE] [--out DIR] [--configure] IMAGE...
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Host
{
    class Program
    {
        static int Main(string[] args)
        {
            string settingsFile = null, outDir = "out";
            bool configure = false;
            List<string> images = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--settings") settingsFile = args[++i];
                else if (args[i] == "--out") outDir = args[++i];
                else if (args[i] == "--configure") configure = true;
                else images.Add(args[i]);
            }
            if (images.Count == 0)
            {
                Console.Error.WriteLine("usage: host.exe [--settings FILE] [--out DIR] [--configure] IMAGE...");
                return 2;
            }
            Directory.CreateDirectory(outDir);

            Assembly plugin = Assembly.LoadFrom(Path.Combine("plugins", "sdai_wrap.dll"));
            dynamic main = plugin.CreateInstance("Plugins.Main", true);
            main.Configuration = settingsFile != null && File.Exists(settingsFile) ? File.ReadAllText(settingsFile) : "";

            for (int n = 0; n < images.Count; n++)
                Feed(main, images[n], n, outDir);

            if (configure)
            {
                // The camera ran before the settings were opened, and its frames keep arriving on
                // the host's frame thread while the dialog is open.
                bool configuring = true;
                Thread feeder = new Thread(() =>
                {
                    for (int n = 0; configuring; n++)
                        Feed(main, images[n % images.Count], n, outDir);
                });
                feeder.Start();
                string settings = main.Configure();
                configuring = false;
                feeder.Join();
                if (settingsFile != null)
                    File.WriteAllText(settingsFile, settings);
            }

            string configuration = main.Configuration;
            ((IDisposable)main).Dispose();
            Console.WriteLine("Configuration: " + configuration);
            return 0;
        }

        /// <summary>
        /// Hands one image to the plug-in as a 24-bit RGB frame at a camera's pace, prints the
        /// alert and saves the returned frame.
        /// </summary>
        static void Feed(dynamic main, string image, int n, string outDir)
        {
            using (Bitmap file = new Bitmap(image))
            using (Bitmap frame = new Bitmap(file.Width, file.Height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(frame))
                    g.DrawImage(file, 0, 0, file.Width, file.Height);
                Bitmap result = main.ProcessFrame(frame);
                string alert = main.Alert;
                Console.WriteLine(Path.GetFileName(image) + ": " + alert);
                result.Save(Path.Combine(outDir, n.ToString("D3") + "_" + Path.GetFileNameWithoutExtension(image) + ".png"), ImageFormat.Png);
            }
            Thread.Sleep(250);
        }
    }
}
