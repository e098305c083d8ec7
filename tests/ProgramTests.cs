/*
 * These tests run the built GreenReader.exe under mono in a new temporary folder and check what it
 * prints and the files it leaves behind. Picture writes one-row PNG inputs into fileBank before
 * Run starts the program with its working directory set to that folder. Csv and Pixels then read
 * back output.csv and the images the program writes to checkedBank and meanColors. Dispose removes
 * the folder and everything the run produced.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace GreenReader.Tests
{
    /// <summary>
    /// Each test runs the built GreenReader.exe under mono, as a user does, in a fresh folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and runs
        /// can't see each other's files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "GreenReader-" + Guid.NewGuid());

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Draws a picture one pixel high with the given pixels, saved as PNG under fileBank/.
        /// </summary>
        void Picture(string name, params Color[] pixels)
        {
            Directory.CreateDirectory(Path.Combine(dir, "fileBank"));
            // The bitmap's width is the pixel count and its height is 1, so pixel i lands at (i,
            // 0).
            using (var bmp = new Bitmap(pixels.Length, 1))
            {
                for (int i = 0; i < pixels.Length; i++)
                    bmp.SetPixel(i, 0, pixels[i]);
                bmp.Save(Path.Combine(dir, "fileBank", name), ImageFormat.Png);
            }
        }

        string Run()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GreenReader.exe");
            // The path is quoted so that a build folder containing spaces still reaches mono as
            // one argument.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(info))
            {
                // Closing standard input means any read for a key press gets end of input at once
                // instead of waiting forever.
                process.StandardInput.Close();
                // The output is read to the end before WaitForExit, so a full pipe buffer can't
                // stall the child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        string[] Csv(string name = "output.csv")
        {
            var lines = File.ReadAllLines(Path.Combine(dir, name));
            // Sorting makes the comparison independent of the order in which the program writes
            // its lines.
            Array.Sort(lines);
            return lines;
        }

        Color[] Pixels(string folder, string name)
        {
            using (var bmp = new Bitmap(Path.Combine(dir, folder, name)))
            {
                var pixels = new Color[bmp.Width * bmp.Height];
                for (int i = 0; i < bmp.Width; i++)
                    for (int j = 0; j < bmp.Height; j++)
                        pixels[j * bmp.Width + i] = Color.FromArgb(bmp.GetPixel(i, j).ToArgb());
                return pixels;
            }
        }

        [Fact]
        public void GradesEachPictureByTheNearestDefaultColour()
        {
            // The two pixels average, truncated, to 120, 151, 58.
            Picture("a.png", Color.FromArgb(118, 150, 60), Color.FromArgb(122, 152, 56));
            Picture("b.png", Color.FromArgb(60, 110, 20));

            Run();
            Assert.Equal(new[] { "/a.png,Level 3", "/b.png,Level 5" }, Csv());

            // When output.csv cannot be written, the same lines go to output-closePrevious.csv.
            File.Delete(Path.Combine(dir, "output.csv"));
            // A folder named output.csv stops the program from creating that file, which forces it
            // to write the fallback name.
            Directory.CreateDirectory(Path.Combine(dir, "output.csv"));
            Run();
            Assert.Equal(new[] { "/a.png,Level 3", "/b.png,Level 5" }, Csv("output-closePrevious.csv"));
        }

        [Fact]
        public void CalibrationFilesReplaceTheDefaultsAndATieGoesToTheLowerLevel()
        {
            Directory.CreateDirectory(Path.Combine(dir, "calibrationInfo"));
            // One file has no trailing newline and the other has one, so both forms must parse.
            File.WriteAllText(Path.Combine(dir, "calibrationInfo", "Level2.txt"), "10,20,30");
            File.WriteAllText(Path.Combine(dir, "calibrationInfo", "Level3.txt"), "30,40,50\n");
            // Each channel is 10 away from both Level 2 and Level 3, so the distances are equal
            // and the expected Level 2 shows the tie-break.
            Picture("tie.png", Color.FromArgb(20, 30, 40));

            string output = Run();

            Assert.Contains("Level 2 Calibrated Data: 10, 20, 30", output);
            Assert.Contains("Level 3 Calibrated Data: 30, 40, 50", output);
            Assert.Contains("Level 4 Calibration Not Found. Loaded Default Values: 89, 132, 40", output);
            Assert.Equal(new[] { "/tie.png,Level 2" }, Csv());
        }

        [Fact]
        public void CheckedBankHoldsTheGreenChannelAsGrey()
        {
            // A green value of 200 becomes 200, 200, 200, and 50 becomes 50, 50, 50.
            Picture("p.png", Color.FromArgb(10, 200, 30), Color.FromArgb(40, 50, 60));

            Run();

            Assert.Equal(new[] { Color.FromArgb(200, 200, 200), Color.FromArgb(50, 50, 50) },
                         Pixels("checkedBank", "p.png"));
        }

        [Fact]
        public void MeanColorsHoldsTheTruncatedMeanOnEveryPixel()
        {
            Picture("p.png", Color.FromArgb(100, 1, 200), Color.FromArgb(0, 1, 200), Color.FromArgb(0, 0, 201));

            Run();

            // Red is 100 / 3 = 33, green is 2 / 3 = 0 and blue is 601 / 3 = 200, each rounded
            // down.
            var mean = Color.FromArgb(33, 0, 200);
            Assert.Equal(new[] { mean, mean, mean }, Pixels("meanColors", "p.png"));
        }

        [Fact]
        public void AFileThatIsNotAPictureIsReportedAndSkipped()
        {
            Picture("b.png", Color.FromArgb(58, 113, 18));
            File.WriteAllText(Path.Combine(dir, "fileBank", "notes.txt"), "not a picture");

            string output = Run();

            Assert.Contains("-File is not an image.", output);
            Assert.Equal(new[] { "/b.png,Level 5" }, Csv());
            // Neither output folder may hold a copy of the skipped file.
            Assert.False(File.Exists(Path.Combine(dir, "checkedBank", "notes.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "meanColors", "notes.txt")));
        }

        [Fact]
        public void WithoutAFileBankItSaysSoAndWritesNoCsv()
        {
            // No Picture call is made, so fileBank is never created.
            string output = Run();

            Assert.Contains("does not exist.", output);
            Assert.Contains("Press any key to exit.", output);
            Assert.False(File.Exists(Path.Combine(dir, "output.csv")));
        }
    }
}
