/*
 * Sorts each image in the fileBank folder into one of four levels by its average colour. For each
 * file, ReadFile writes a grayscale copy taken from the green channel into checkedBank and
 * averages the RGB values over all pixels. It then picks the nearest of four reference colours by
 * Euclidean distance and writes a solid image of the mean colour into meanColors. Main must fill
 * level2 through level5 before calling ReadFile, because the palette is read from them. Each file
 * adds a line to outToCsv, and the whole text is written once after the loop.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;

namespace GreenReader
{
    class Program
    {
        /// <summary>
        /// Holds one "name,Level N" line per classified file, in the order the files were
        /// processed; Main writes it out only after the loop.
        /// </summary>
        static string outToCsv;
        /// <summary>
        /// Each level array holds a reference R, G, B triple, loaded from calibration files or from
        /// defaults in Main.
        /// </summary>
        static int[] level5;
        static int[] level4;
        static int[] level3;
        static int[] level2;

        /// <summary>
        /// Straight-line distance in RGB space. For example, default level 2 (150,170,85) against
        /// level 3 (120,151,58) gives differences -30, -19, -27; the sum of squares is 1990, so the
        /// distance is about 44.6.
        /// </summary>
        static Double CompareColors(Color x, Color y)
         {
             //1. convert color to RGB values,
             //2. find the euclidian distance between them.
             double dR = y.R - x.R;
             double dG = y.G - x.G;
             double dB = y.B - x.B;
             return Math.Sqrt(dR * dR + dG * dG + dB * dB);
         }

        private static void ReadFile(string fileName)
        {
            var dir = Directory.GetCurrentDirectory();
            var fileBankDirectory = dir + "/fileBank";
            var checkedBankDirectory = dir + "/checkedBank";
            var meanColorsDirectory = dir + "/meanColors";

            // fileName keeps the path separator left after Main strips the folder prefix, so plain
            // concatenation rebuilds the full path.
            if (File.Exists(fileBankDirectory + fileName))
            {
                using Bitmap bmp = new Bitmap(fileBankDirectory + fileName);
                int w = bmp.Width;
                int h = bmp.Height;
                int pixelCount = 0;
                long r = 0, g = 0, b = 0;
                using Bitmap output = new Bitmap(w, h);

                for (int i = 0; i < w; i++)
                {
                    for (int j = 0; j < h; j++)
                    {
                        pixelCount++;

                        Color pixel = bmp.GetPixel(i, j);
                        // The gray value comes only from the green channel, which is copied into
                        // all three channels; alpha is set to opaque.
                        Color modified = Color.FromArgb(pixel.G, pixel.G, pixel.G);

                        output.SetPixel(i, j, modified);
                        // The sums use long so that large images with many pixels at 255 do not
                        // overflow.
                        r += (int)pixel.R; g += (int)pixel.G; b += (int)pixel.B;
                    }
                }
                output.Save(checkedBankDirectory + fileName, System.Drawing.Imaging.ImageFormat.Png);

                // Integer division truncates each average toward zero.
                int mR = (int)(r / pixelCount);
                int mG = (int)(g / pixelCount);
                int mB = (int)(b / pixelCount);
                Color mean = Color.FromArgb(mR, mG, mB);

                //initialize color palette to be used
                Color[] palette = new Color[4] { Color.FromArgb(level2[0], level2[1], level2[2]),
                                                 Color.FromArgb(level3[0], level3[1], level3[2]),
                                                 Color.FromArgb(level4[0], level4[1], level4[2]),
                                                 Color.FromArgb(level5[0], level5[1], level5[2])};
                // Palette index 0 is level 2 and index 3 is level 5, so each index maps to level
                // i+2.
                double[] distances = new double[palette.Length];
                for (int i = 0; i < palette.Length; i++)
                    distances[i] = CompareColors(mean, palette[i]);
                
                
                // The first index that equals the minimum wins, so a tie goes to the lower level.
                for (int i = 0; i < palette.Length; i++)
                {
                    if (distances.Min() == distances[i])
                    {
                        outToCsv += fileName + ",Level " + (i + 2) + "\n";
                        break;
                    }
                }

                // Reuses the grayscale bitmap, which is already saved, and overwrites every pixel
                // with the mean colour.
                for (int i = 0; i < w; i++)
                    for (int j = 0; j < h; j++)
                        output.SetPixel(i, j, mean);

                output.Save(meanColorsDirectory + fileName, System.Drawing.Imaging.ImageFormat.Png);
            }
            else Console.WriteLine("File not found.");
        }
        // File location format: ./calibrationInfo/Level(2-5).txt
        private static int[] AllocateCalbrationInfo(string fileName)
        {
            // The file must contain at least three comma-separated integers. Fewer fields or
            // non-numeric text throws here, and values must stay within 0–255 for Color.FromArgb
            // to accept them later.
            int[] calibrationInfo = new int[3];
            string[] holder = File.ReadAllText(fileName).Split(',');
            for (int i = 0; i < 3; i++)
                calibrationInfo[i] = short.Parse(holder[i]);
            return calibrationInfo;
        }

        static void Main(string[] args)
        {
            outToCsv = "";

            string dir = Directory.GetCurrentDirectory();
            // Creates the output folders up front, because ReadFile saves into them without
            // checking.
            if (!Directory.Exists(dir + "/checkedBank"))
                Directory.CreateDirectory(dir + "/checkedBank");
            if (!Directory.Exists(dir + "/meanColors"))
                Directory.CreateDirectory(dir + "/meanColors");

            // Allocate the Calibrated Values here
            if (File.Exists(dir + "/calibrationInfo/Level2.txt"))
            {
                level2 = AllocateCalbrationInfo(dir + "/calibrationInfo/Level2.txt");
                Console.WriteLine("Level 2 Calibrated Data: {0}, {1}, {2}", level2[0], level2[1], level2[2]);
            }
            else
            {
                level2 = new int[3] {150,170,85 }; 
                Console.WriteLine("Level 2 Calibration Not Found. Loaded Default Values: {0}, {1}, {2}", level2[0], level2[1], level2[2]);
            }

            if (File.Exists(dir + "/calibrationInfo/Level3.txt"))
            {
                level3 = AllocateCalbrationInfo(dir + "/calibrationInfo/Level3.txt");
                Console.WriteLine("Level 3 Calibrated Data: {0}, {1}, {2}", level3[0], level3[1], level3[2]);
            }
            else
            {
                level3 = new int[3] { 120, 151, 58 };
                Console.WriteLine("Level 3 Calibration Not Found. Loaded Default Values: {0}, {1}, {2}", level3[0], level3[1], level3[2]);
            }

            if (File.Exists(dir + "/calibrationInfo/Level4.txt"))
            {
                level4 = AllocateCalbrationInfo(dir + "/calibrationInfo/Level4.txt");
                Console.WriteLine("Level 4 Calibrated Data: {0}, {1}, {2}", level4[0], level4[1], level4[2]);
            }
            else
            {
                level4 = new int[3] {89,132,40 };
                Console.WriteLine("Level 4 Calibration Not Found. Loaded Default Values: {0}, {1}, {2}", level4[0], level4[1], level4[2]);
            }
            
            if (File.Exists(dir + "/calibrationInfo/Level5.txt"))
            {
                level5 = AllocateCalbrationInfo(dir + "/calibrationInfo/Level5.txt");
                Console.WriteLine("Level 5 Calibrated Data: {0}, {1}, {2}", level5[0], level5[1], level5[2]);
            }
            else
            {
                level5 = new int[3] { 58, 113, 18 };
                Console.WriteLine("Level 5 Calibration Not Found. Loaded Default Values: {0}, {1}, {2}", level5[0], level5[1], level5[2]);
            }


            // Starts empty so the variable is assigned even when GetFiles throws and the method
            // returns.
            string[] fileArray = new string[0];
            try
            {
                fileArray = Directory.GetFiles(dir + "/fileBank");
            }
            catch (Exception)
            {
                Console.WriteLine("The directory\n{0}\ndoes not exist.\n", dir + "\\fileBank");
                Console.WriteLine("Please make sure that the said directory is at the same location as the executable.");
                Console.WriteLine("\nPress any key to exit.");
                Console.ReadKey();
                return;
            }

            int count = 0;
            // The progress value is a percentage of files handled. For example, after 3 of 8 files
            // it is 37.5, which is printed as "37.50".
            float progress = (float)(100 * count) / (float)fileArray.Length;
            Console.WriteLine("Reading at \"{0}\"\n", dir + "\\fileBank");
            Console.WriteLine("Progress at {0}%", String.Format("{0:00.00}", progress));
            foreach (String filePath in fileArray)
            {
                count++;
                progress = (float)(100 * count) / (float)fileArray.Length;


                // Each pass rewrites the same two console lines. Moving up two reaches the earlier
                // status line, writing a full-width blank clears it and wraps the cursor, and
                // moving up one returns to the start of that line.
                Console.SetCursorPosition(0, Console.CursorTop - 2);
                Console.Write(new string(' ', Console.WindowWidth));
                Console.SetCursorPosition(0, Console.CursorTop - 1);
                //cheap how to trim string
                string fileName = filePath.Remove(0, (dir + "/fileBank").Length);
                Console.WriteLine("Currently at \"{0}\"", fileName);

                try
                {
                    ReadFile(fileName);
                    // Moves back onto the "Currently at" line, next to the file name, so the
                    // result is shown on that same line.
                    Console.SetCursorPosition(fileName.Length + 14, Console.CursorTop - 1);

                    Console.WriteLine("-Conversion done.");
                }
                catch (Exception e)
                {
                    Console.SetCursorPosition(fileName.Length + 14, Console.CursorTop - 1);
                    // The Bitmap constructor throws ArgumentException for data it cannot load as
                    // an image; any other failure shows its own message.
                    Console.WriteLine(e is ArgumentException ? "-File is not an image." : "-" + e.Message);
                }
                // Clears the old progress line before it is reprinted in place.
                Console.Write(new string(' ', Console.WindowWidth));
                Console.SetCursorPosition(0, Console.CursorTop - 1);

                Console.WriteLine("Progress at {0}%", String.Format("{0:00.00}", progress));
            }

            try
            {
                File.WriteAllText(dir + "/output.csv", outToCsv);
            }
            catch(Exception)
            {
                // If writing output.csv throws, the same text goes to a second file instead; an
                // exception here is not caught.
                File.WriteAllText(dir + "/output-closePrevious.csv", outToCsv);
            }
        }
    }
}
