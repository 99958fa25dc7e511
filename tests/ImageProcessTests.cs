/*
 * Tests the three image jobs, MagicColor, Dewarp and Grayscale. Each job has a form that returns
 * raw pixel bytes and a form that writes a PNG to a path. Raw results are checked by length and by
 * sampled pixels. Saved files are checked by the width, height and colour type read from the PNG
 * header. Further tests cover an empty output path, memory growth over many calls, a double
 * Release, a model listing only dewarp, and a missing input file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static ComDocumentAIKit.ComDocumentAIResult;

namespace ComDocumentAIKit.Tests
{
    public class ImageProcessTests
    {
        // tinted.png: 640x200, paper (180,180,170), dark text from x 30 at y 50-80
        private static readonly string Tinted = TestFiles.Image("tinted.png");
        // pasted.png: 600x500, a white page at x 100-459, y 80-399 on a dark desk
        private static readonly string Pasted = TestFiles.Image("pasted.png");

        /// <summary>
        /// A new GUID in each name keeps outputs from different tests and runs apart in the shared
        /// temp folder.
        /// </summary>
        private static string Output(string ending)
        {
            return Path.Combine(Path.GetTempPath(), "documentai-" + Guid.NewGuid() + ending);
        }

        /// <summary>Width, height and colour type from a PNG's header.</summary>
        private static int[] PngHeader(string path)
        {
            byte[] png = File.ReadAllBytes(path);
            // A PNG starts with an 8-byte signature and then the IHDR chunk's length and type, so
            // the big-endian width is at bytes 16-19 and the height at 20-23. Byte 24, the bit
            // depth, is skipped, and byte 25 is the colour type.
            return new[] { png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23], png[25] };
        }

        [Fact]
        public void MagicColorMakesThePaperWhiteAndKeepsTheInkDark()
        {
            var process = new ComDocumentAIImageProcess(TestFiles.Model);
            foreach (byte[] bgr in new[] { process.MagicColor(Tinted, out ErrorCode err), process.MagicColor(File.ReadAllBytes(Tinted), out _) })
            {
                Assert.Equal(ErrorCode.e_SUCCESS, err);
                // Three bytes a pixel with no row padding: 640*200*3 = 384000.
                Assert.Equal(640 * 200 * 3, bgr.Length);
                // The first pixel is paper, so each of its three channels must be near white after
                // whitening.
                Assert.All(new[] { bgr[0], bgr[1], bgr[2] }, v => Assert.InRange(v, (byte)250, (byte)255));
                int darkest = 255;
                // Index (y*640+x)*3+1 is the middle channel of pixel (x, y) in the packed buffer;
                // the smallest value over the text band must stay dark.
                for (int y = 50; y < 80; y++)
                    for (int x = 30; x < 300; x++)
                        darkest = Math.Min(darkest, bgr[(y * 640 + x) * 3 + 1]);
                Assert.InRange(darkest, 0, 60);
            }
            string png = Output(".png");
            Assert.Equal(ErrorCode.e_SUCCESS, process.MagicColor(Tinted, png));
            // Colour type 2 means the saved file holds RGB pixels.
            Assert.Equal(new[] { 640, 200, 2 }, PngHeader(png));
            // Reading the saved file back through Grayscale checks that it holds the whitened
            // image.
            Assert.InRange(process.Grayscale(File.ReadAllBytes(png), out _)[0], (byte)250, (byte)255);
            process.Release();
        }

        [Fact]
        public void DewarpCutsThePageOutOfItsBackground()
        {
            var process = new ComDocumentAIImageProcess(TestFiles.Model);
            foreach (byte[] bgr in new[] { process.Dewarp(Pasted, out ErrorCode err), process.Dewarp(File.ReadAllBytes(Pasted), out _) })
            {
                Assert.Equal(ErrorCode.e_SUCCESS, err);
                // The page spans x 100-459 and y 80-399, which is 360 by 320 pixels; the accepted
                // size runs from 5 short to 1 over on each axis, times 3 bytes a pixel.
                Assert.InRange(bgr.Length, 355 * 315 * 3, 361 * 321 * 3);
                // The first and last bytes fall on the page corners, not on the dark desk, so both
                // must be pure white.
                Assert.All(new[] { bgr[0], bgr[bgr.Length - 1] }, v => Assert.Equal(255, v));
            }
            string png = Output(".png");
            Assert.Equal(ErrorCode.e_SUCCESS, process.Dewarp(File.ReadAllBytes(Pasted), png));
            int[] header = PngHeader(png);
            Assert.InRange(header[0], 355, 361);
            Assert.InRange(header[1], 315, 321);
            process.Release();
        }

        [Fact]
        public void GrayscaleGivesOneLuminanceByteAPixel()
        {
            var process = new ComDocumentAIImageProcess(TestFiles.Model);
            byte[] gray = process.Grayscale(Tinted, out ErrorCode err);
            Assert.Equal(ErrorCode.e_SUCCESS, err);
            Assert.Equal(640 * 200, gray.Length);
            // The luminance weights are in thousandths, with 500 added to round: (53820 + 105660 +
            // 19380 + 500) / 1000 = 179 for the paper pixel.
            Assert.Equal((180 * 299 + 180 * 587 + 170 * 114 + 500) / 1000, gray[0]);
            Assert.Equal(gray, process.Grayscale(File.ReadAllBytes(Tinted), out _));
            string png = Output(".png");
            Assert.Equal(ErrorCode.e_SUCCESS, process.Grayscale(Tinted, png));
            // Colour type 0 is single-channel gray.
            Assert.Equal(new[] { 640, 200, 0 }, PngHeader(png));
            process.Release();
        }

        [Fact]
        public void AnEmptyOutputPathRunsTheJobAndWritesNothing()
        {
            var process = new ComDocumentAIImageProcess(TestFiles.Model);
            string folder = Directory.CreateTempSubdirectory().FullName;
            string current = Directory.GetCurrentDirectory();
            try
            {
                // Running inside an empty current folder shows that an empty path is not turned
                // into a file relative to it.
                Directory.SetCurrentDirectory(folder);
                Assert.Equal(ErrorCode.e_SUCCESS, process.MagicColor(Tinted, ""));
                Assert.Equal(ErrorCode.e_SUCCESS, process.Dewarp(File.ReadAllBytes(Pasted), ""));
                Assert.Equal(ErrorCode.e_SUCCESS, process.Grayscale(Tinted, ""));
                Assert.Empty(Directory.GetFileSystemEntries(folder));
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
            process.Release();
        }

        [Fact]
        public void RepeatedCallsGiveTheirResultImagesBack()
        {
            var process = new ComDocumentAIImageProcess(TestFiles.Model);
            var self = Process.GetCurrentProcess();
            // 300 rounds of about 850 KB would add roughly 250 MB if result images were kept, far
            // above the 64 MB allowed.
            long before = self.WorkingSet64;
            // each round makes about 850 KB of result images
            for (int i = 0; i < 300; i++)
            {
                Assert.Equal(ErrorCode.e_SUCCESS, process.Grayscale(Tinted, ""));
                Assert.Equal(ErrorCode.e_SUCCESS, process.MagicColor(Tinted, ""));
                Assert.Equal(ErrorCode.e_SUCCESS, process.Dewarp(Pasted, ""));
            }
            // Process caches its figures, so Refresh is needed before the second read.
            self.Refresh();
            // long.MinValue as the lower bound lets the working set shrink without failing.
            Assert.InRange(self.WorkingSet64 - before, long.MinValue, 64L << 20);
            process.Release();
        }

        [Fact]
        public void ReleaseLeavesAnObjectThatRefusesEveryCall()
        {
            var process = new ComDocumentAIImageProcess(TestFiles.Model);
            process.Release();
            // A second Release must do no harm, and afterwards every job reports
            // e_MODEL_FUNCTION_UNSUPPORTED, whether it writes a file or returns bytes.
            process.Release();
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, process.MagicColor(Tinted, Output(".png")));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, process.Dewarp(Pasted, Output(".png")));
            Assert.Empty(process.Grayscale(Tinted, out ErrorCode err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
        }

        [Fact]
        public void DewarpStandsAloneAndGrayscaleFollowsMagicColor()
        {
            // With only dewarp listed, Dewarp works, while Grayscale is refused along with
            // MagicColor.
            var process = new ComDocumentAIImageProcess(TestFiles.ModelServing("dewarp"));
            Assert.NotEmpty(process.Dewarp(Pasted, out ErrorCode err));
            Assert.Equal(ErrorCode.e_SUCCESS, err);
            Assert.Empty(process.MagicColor(Tinted, out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, process.Grayscale(File.ReadAllBytes(Tinted), Output(".png")));
            process.Release();
        }

        [Fact]
        public void AMissingImageIsReported()
        {
            var process = new ComDocumentAIImageProcess(TestFiles.Model);
            // A missing input is reported as e_FILE_NOT_FOUND even when an output path is given.
            Assert.Equal(ErrorCode.e_FILE_NOT_FOUND, process.MagicColor(TestFiles.Missing, Output(".png")));
            Assert.Empty(process.Dewarp(TestFiles.Missing, out ErrorCode err));
            Assert.Equal(ErrorCode.e_FILE_NOT_FOUND, err);
            Assert.Equal(ErrorCode.e_FILE_NOT_FOUND, process.Grayscale(TestFiles.Missing, Output(".png")));
            process.Release();
        }
    }
}
