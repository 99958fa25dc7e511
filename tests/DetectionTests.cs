/*
 * Checks layout analysis and stamp detection on a test page, loading the page both by path and as
 * bytes and expecting the same findings either way. Further tests cover a box array kept after its
 * result is collected, calls made after a double Release, a model that lists only layout analysis,
 * and a missing image file.
 */
using System.IO;
using System.Linq;
using Xunit;
using static ComDocumentAIKit.ComDocumentAIResult;

namespace ComDocumentAIKit.Tests
{
    public class DetectionTests
    {
        // stamp.png: a heading at y 45-90, a paragraph at y 135-245, a red ring around (620, 450)
        private static readonly string Page = TestFiles.Image("stamp.png");

        /// <summary>
        /// Reads the box as left, top, right, bottom and is true when it encloses the given
        /// rectangle; a box of (40, 45, 460, 90) covers (45, 50, 455, 85).
        /// </summary>
        private static bool Covers(DetectionResult r, float left, float top, float right, float bottom)
        {
            return r.boxes[0] <= left && r.boxes[1] <= top && r.boxes[2] >= right && r.boxes[3] >= bottom;
        }

        [Fact]
        public void LayoutAnalysisFindsTheHeadingAndTheParagraph()
        {
            var detection = new ComDocumentAIDetection(TestFiles.Model);
            // Both calls run while the array is built, before the loop, and the bytes call
            // discards its code, so err holds the path call's code in both rounds.
            foreach (var regions in new[] { detection.LayoutAnalysis(Page, out ErrorCode err), detection.LayoutAnalysis(File.ReadAllBytes(Page), out _) })
            {
                Assert.Equal(ErrorCode.e_SUCCESS, err);
                // The heading must lie in a region labelled text, while the paragraph's region may
                // carry any label.
                Assert.Contains(regions, r => Covers(r, 45, 50, 455, 85) && r.labels == "text");
                Assert.Contains(regions, r => Covers(r, 45, 145, 655, 240));
                Assert.All(regions, r => Assert.InRange(r.scores, 0.5f, 1f));
            }
            detection.Release();
        }

        [Fact]
        public void ABoxOutlivesItsResult()
        {
            var detection = new ComDocumentAIDetection(TestFiles.Model);
            // Only the boxes array leaves the lambda, so the result that held it can be collected
            // before the array is compared.
            TestFiles.AssertKeptAfterCollection(() => detection.LayoutAnalysis(Page, out _)[0].boxes);
            detection.Release();
        }

        [Fact]
        public void StampDetectionFindsOneBoxAroundTheRedStamp()
        {
            var detection = new ComDocumentAIDetection(TestFiles.Model);
            foreach (var stamps in new[] { detection.StampDetection(Page, out ErrorCode err), detection.StampDetection(File.ReadAllBytes(Page), out _) })
            {
                Assert.Equal(ErrorCode.e_SUCCESS, err);
                var stamp = Assert.Single(stamps);
                Assert.Equal("seal", stamp.labels);
                // The box must enclose 540-700 by 370-530 around the ring at (620, 450), but not
                // the rectangle 20 pixels larger on each side, so a box spread far over the page
                // fails.
                Assert.True(Covers(stamp, 540, 370, 700, 530));
                Assert.False(Covers(stamp, 520, 350, 720, 550));
                Assert.InRange(stamp.scores, 0.05f, 1f);
            }
            // A page with no stamp yields an empty list and a success code, not an error.
            Assert.Empty(detection.StampDetection(TestFiles.Image("invoice.png"), out ErrorCode none));
            Assert.Equal(ErrorCode.e_SUCCESS, none);
            detection.Release();
        }

        [Fact]
        public void ReleaseLeavesAnObjectThatRefusesEveryCall()
        {
            var detection = new ComDocumentAIDetection(TestFiles.Model);
            detection.Release();
            // A second Release must do no harm, and afterwards both methods give empty lists with
            // e_MODEL_FUNCTION_UNSUPPORTED.
            detection.Release();
            Assert.Empty(detection.LayoutAnalysis(Page, out ErrorCode err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
            Assert.Empty(detection.StampDetection(File.ReadAllBytes(Page), out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
        }

        [Fact]
        public void EachDetectorStandsAlone()
        {
            // A model listing only layout_analysis still makes a working object; stamp detection
            // on it reports unsupported instead of failing.
            var detection = new ComDocumentAIDetection(TestFiles.ModelServing("layout_analysis"));
            Assert.NotEmpty(detection.LayoutAnalysis(Page, out ErrorCode err));
            Assert.Equal(ErrorCode.e_SUCCESS, err);
            Assert.Empty(detection.StampDetection(Page, out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
            detection.Release();
        }

        [Fact]
        public void AMissingImageIsReported()
        {
            var detection = new ComDocumentAIDetection(TestFiles.Model);
            Assert.Empty(detection.LayoutAnalysis(TestFiles.Missing, out ErrorCode err));
            Assert.Equal(ErrorCode.e_FILE_NOT_FOUND, err);
            Assert.Empty(detection.StampDetection(TestFiles.Missing, out err));
            Assert.Equal(ErrorCode.e_FILE_NOT_FOUND, err);
            detection.Release();
        }
    }
}
