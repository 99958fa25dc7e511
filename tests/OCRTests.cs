/*
 * Tests OCR on an invoice image with two text lines. Predict gives each line's text, score, class
 * label and box; DetPredict gives the same boxes without text; RecPredict reads a whole one-line
 * image as a single line. Further tests cover a box kept after collection, calls made after a
 * double Release, models that can't serve or are missing, and input bytes that aren't an image.
 */
using System.IO;
using System.Linq;
using Xunit;
using static ComDocumentAIKit.ComDocumentAIResult;

namespace ComDocumentAIKit.Tests
{
    public class OCRTests
    {
        private static readonly string Invoice = TestFiles.Image("invoice.png");

        private static ComDocumentAIOCR NewOCR()
        {
            return new ComDocumentAIOCR(TestFiles.Model, ComDocumentAIOCR.Language.ENGLISH);
        }

        [Fact]
        public void PredictReadsEachLineWithItsBox()
        {
            var ocr = NewOCR();
            // Both lists are built before the loop, so the path and bytes forms must each give the
            // same two lines.
            foreach (var results in new[] { ocr.Predict(Invoice, out ErrorCode err), ocr.Predict(File.ReadAllBytes(Invoice), out ErrorCode err2) })
            {
                Assert.Equal(new[] { "Invoice number 4711", "Total due 250 EUR" }, results.Select(r => r.text));
                // Each line needs a recognition score above 0.5 and a class label of 0.
                Assert.All(results, r => Assert.True(r.rec_scores > 0.5f && r.cls_labels == 0));
                // the first line is drawn at x 30, its baseline at y 60; the second's at y 130
                int[] first = results[0].boxes, second = results[1].boxes;
                // A box is eight numbers, four x,y corners; first[0] and first[1] are the first
                // corner, and first[5] is the y of the third, near the baseline.
                Assert.InRange(first[0], 20, 40);
                Assert.InRange(first[1], 20, 40);
                Assert.InRange(first[5], 55, 70);
                // The second corner shares the first's y and the third shares the second's x, so
                // the box's top and right edges are straight.
                Assert.Equal(new[] { first[2], first[1] }, new[] { first[4], first[3] });
                Assert.InRange(second[1], 95, 110);
                Assert.InRange(second[5], 125, 140);
            }
            ocr.Release();
        }

        [Fact]
        public void ABoxOutlivesItsResult()
        {
            var ocr = NewOCR();
            TestFiles.AssertKeptAfterCollection(() => ocr.Predict(Invoice, out _)[0].boxes);
            ocr.Release();
        }

        [Fact]
        public void DetPredictGivesTheSameBoxesWithNoText()
        {
            var ocr = NewOCR();
            var lines = ocr.Predict(Invoice, out _);
            var boxes = ocr.DetPredict(File.ReadAllBytes(Invoice), out ErrorCode err);
            Assert.Equal(ErrorCode.e_SUCCESS, err);
            // The boxes are compared as sequences of arrays, element by element, and so must match
            // in order as well as in value.
            Assert.Equal(lines.Select(r => r.boxes), boxes.Select(r => r.boxes));
            Assert.All(boxes, r => Assert.Null(r.text));
            // The path form must find the same two lines as the bytes form.
            Assert.Equal(2, ocr.DetPredict(Invoice, out _).Count);
            ocr.Release();
        }

        [Fact]
        public void RecPredictReadsTheWholeImageAsOneLine()
        {
            var ocr = NewOCR();
            var line = TestFiles.Image("line.png");
            // Assert.Single checks that there is exactly one result and returns it.
            var result = Assert.Single(ocr.RecPredict(line, out ErrorCode err));
            Assert.Equal(ErrorCode.e_SUCCESS, err);
            Assert.Equal("Invoice number 4711", result.text);
            Assert.Equal("Invoice number 4711", Assert.Single(ocr.RecPredict(File.ReadAllBytes(line), out _)).text);
            ocr.Release();
        }

        [Fact]
        public void ReleaseLeavesAnObjectThatRefusesEveryCall()
        {
            var ocr = NewOCR();
            ocr.Release();
            // A second Release must do no harm, and afterwards each of the three calls gives an
            // empty list with e_MODEL_FUNCTION_UNSUPPORTED.
            ocr.Release();
            Assert.Empty(ocr.Predict(Invoice, out ErrorCode err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
            Assert.Empty(ocr.DetPredict(Invoice, out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
            Assert.Empty(ocr.RecPredict(File.ReadAllBytes(Invoice), out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
        }

        [Theory]
        [InlineData("seal dewarp", ComDocumentAIOCR.Language.ENGLISH)]
        [InlineData(null, ComDocumentAIOCR.Language.ENGLISH)]
        [InlineData("ocr", ComDocumentAIOCR.Language.KOREAN)]
        public void AModelThatCantServeGivesAnInvalidObject(string functions, ComDocumentAIOCR.Language language)
        {
            // A null case uses a model path that doesn't exist; the other cases write a model
            // listing just the given functions and pair it with the given language.
            var ocr = new ComDocumentAIOCR(functions == null ? TestFiles.Missing : TestFiles.ModelServing(functions), language);
            Assert.Empty(ocr.Predict(Invoice, out ErrorCode err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
        }

        [Fact]
        public void ImagesThatCantBeReadAreReported()
        {
            var ocr = NewOCR();
            Assert.Empty(ocr.Predict(TestFiles.Missing, out ErrorCode err));
            Assert.Equal(ErrorCode.e_FILE_NOT_FOUND, err);
            // Eight arbitrary bytes are readable but no image format, so the code is
            // e_IMAGE_UNSUPPORTED_FORMAT rather than a file error.
            Assert.Empty(ocr.Predict(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, out err));
            Assert.Equal(ErrorCode.e_IMAGE_UNSUPPORTED_FORMAT, err);
            ocr.Release();
        }
    }
}
