/*
 * Tests table recognition on two renderings of one 3-by-2 fruit table, one with rules and one
 * without, each with a text line above. AssertFruitTable holds the shared expectations: type,
 * counts, HTML and JSON, cell texts, row heights, line counts, and a bound that leaves the text
 * line out. Tables are made from a model or from existing OCR and detection objects. Further tests
 * cover the flags, a requested type that doesn't match, parts that outlive their result, Release,
 * and objects that can't be created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;
using static ComDocumentAIKit.ComDocumentAIResult;
using static ComDocumentAIKit.ComDocumentAITableRec;

namespace ComDocumentAIKit.Tests
{
    public class TableRecTests
    {
        // ruled.png and rimless.png: a line of text above a table of 3 rows and 2 columns
        private static readonly string Ruled = TestFiles.Image("ruled.png");
        private static readonly string Rimless = TestFiles.Image("rimless.png");
        /// <summary>
        /// The cells in row order: Apple and Red form the first row.
        /// </summary>
        private static readonly string[] Words = { "Apple", "Red", "Banana", "Yellow", "Grape", "Green" };

        private static void AssertFruitTable(TableRecResult table, string type)
        {
            Assert.Equal(type, table.table_type);
            Assert.Equal(3, table.row_count);
            Assert.Equal(2, table.col_count);
            Assert.Equal(0, table.num);
            Assert.Equal("<table><tr><td>Apple</td><td>Red</td></tr><tr><td>Banana</td><td>Yellow</td></tr><tr><td>Grape</td><td>Green</td></tr></table>", table.html_str);
            Assert.Contains("[[\"Apple\",\"Red\"],[\"Banana\",\"Yellow\"],[\"Grape\",\"Green\"]]", table.json_str);
            Assert.Equal(Words, table.cells.Select(c => c.Item3));
            Assert.Equal(new[] { 2, 1, 2, 1 }, table.cells[5].Item1);
            // cells_text has one entry a cell, and each entry must hold exactly one text piece.
            Assert.Equal(Words, table.cells_text.Select(t => Assert.Single(t).Item1));
            Assert.Equal(3, table.height_of_rows.Count);
            // Counting the outer edges, three rows need four horizontal lines and two columns need
            // three vertical ones.
            Assert.Equal(4, table.horizon_lines.Count);
            Assert.Equal(3, table.vertical_lines.Count);
            // the text line above, at y 25-57, is not part of the table
            Assert.InRange(table.bound[1], 60, 135);
        }

        [Fact]
        public void PredictFromAModelReadsARuledTable()
        {
            var tables = new ComDocumentAITableRec(TestFiles.Model, true, true, ComDocumentAIOCR.Language.ENGLISH);
            // The path call asks for STANDARD and the bytes call for UNKNOWN, and both must report
            // the ruled table as STANDARD.
            foreach (var found in new[] { tables.Predict(Ruled, true, true, TableType.STANDARD, out ErrorCode err), tables.Predict(File.ReadAllBytes(Ruled), true, true, TableType.UNKNOWN, out _) })
            {
                Assert.Equal(ErrorCode.e_SUCCESS, err);
                AssertFruitTable(Assert.Single(found), "STANDARD");
                // The ruled table's bound is checked exactly as left, top, right, bottom.
                Assert.Equal(new[] { 39, 99, 561, 371 }, found[0].bound);
            }
            tables.Release();
        }

        [Fact]
        public void PredictReadsABorderlessTable()
        {
            var tables = new ComDocumentAITableRec(TestFiles.Model, true, true);
            AssertFruitTable(Assert.Single(tables.Predict(Rimless, true, true, TableType.RIMLESS, out ErrorCode err)), "RIMLESS");
            AssertFruitTable(Assert.Single(tables.Predict(File.ReadAllBytes(Rimless), true, true, TableType.UNKNOWN, out _)), "RIMLESS");
            // Asking for STANDARD on a table without rules gives an empty list, yet the code is
            // still success.
            Assert.Empty(tables.Predict(Rimless, true, true, TableType.STANDARD, out err));
            Assert.Equal(ErrorCode.e_SUCCESS, err);
            tables.Release();
        }

        [Fact]
        public void PredictFromOCRAndDetectionObjectsBorrowsThem()
        {
            var ocr = new ComDocumentAIOCR(TestFiles.Model, ComDocumentAIOCR.Language.ENGLISH);
            var detection = new ComDocumentAIDetection(TestFiles.Model);
            // The table object is built from the other two objects, and they must keep working
            // after its Release, as the calls below check.
            var tables = new ComDocumentAITableRec(ocr, detection);
            AssertFruitTable(Assert.Single(tables.Predict(Ruled, true, true, TableType.UNKNOWN, out ErrorCode err)), "STANDARD");
            AssertFruitTable(Assert.Single(tables.Predict(File.ReadAllBytes(Rimless), true, true, TableType.UNKNOWN, out _)), "RIMLESS");
            tables.Release();
            Assert.Equal(2, ocr.Predict(TestFiles.Image("invoice.png"), out err).Count);
            Assert.NotEmpty(detection.LayoutAnalysis(Ruled, out err));
            ocr.Release();
            detection.Release();
        }

        [Fact]
        public void WithoutOCRTheCellsCarryNoTextAndWithoutDetectionTheImageIsTheTable()
        {
            // With the constructor's last flag false, the table and its six cells are still found,
            // but every cell's text is empty and every cells_text entry is empty.
            var tables = new ComDocumentAITableRec(TestFiles.Model, true, false);
            var table = Assert.Single(tables.Predict(Ruled, true, true, TableType.STANDARD, out ErrorCode err));
            Assert.Equal(6, table.cells.Count);
            Assert.All(table.cells, c => Assert.Equal("", c.Item3));
            Assert.All(table.cells_text, Assert.Empty);
            Assert.Equal(3, table.row_count);

            table = Assert.Single(tables.Predict(Ruled, false, false, TableType.STANDARD, out err));
            // With both Predict flags false, the bound is the whole 640x420 image, 0-639 by 0-419,
            // yet the 3-by-2 grid is still found.
            Assert.Equal(new[] { 0, 0, 639, 419 }, table.bound);
            Assert.Equal(new[] { 3, 2 }, new[] { table.row_count, table.col_count });
            tables.Release();
        }

        /// <summary>The bound and the cells of a table whose result is dropped, with a list set to null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Tuple<int[], List<Tuple<int[], int[], string>>> KeptParts(ComDocumentAITableRec tables)
        {
            // Only the first table is kept, and the result list goes out of reach when the method
            // returns; NoInlining keeps this frame apart from the test's.
            var table = tables.Predict(Ruled, true, true, TableType.STANDARD, out _)[0];
            // Clearing one list on the result must leave the bound and cells taken from it
            // untouched.
            table.height_of_rows = null;
            return Tuple.Create(table.bound, table.cells);
        }

        [Fact]
        public void TheBoundAndCellsOutliveTheirResult()
        {
            var tables = new ComDocumentAITableRec(TestFiles.Model, true, true);
            var kept = KeptParts(tables);
            // Waiting for finalizers after the collection lets any cleanup of the dropped result
            // finish before the kept parts are read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(new[] { 39, 99, 561, 371 }, kept.Item1);
            Assert.Equal(Words, kept.Item2.Select(c => c.Item3));
            tables.Release();
        }

        [Fact]
        public void ReleaseLeavesAnObjectThatRefusesPredict()
        {
            var tables = new ComDocumentAITableRec(TestFiles.Model, true, true);
            tables.Release();
            // A second Release must do no harm, and Predict then gives an empty list with
            // e_MODEL_FUNCTION_UNSUPPORTED.
            tables.Release();
            Assert.Empty(tables.Predict(Ruled, true, true, TableType.UNKNOWN, out ErrorCode err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
        }

        [Fact]
        public void ObjectsThatCantBeCreatedRefusePredict()
        {
            // An OCR object from a model listing only table_rec can't be created, so a table built
            // on it refuses Predict even though its detection object is valid.
            var ocr = new ComDocumentAIOCR(TestFiles.ModelServing("table_rec"), ComDocumentAIOCR.Language.ENGLISH);
            var detection = new ComDocumentAIDetection(TestFiles.Model);
            Assert.Empty(new ComDocumentAITableRec(ocr, detection).Predict(Ruled, true, true, TableType.UNKNOWN, out ErrorCode err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
            detection.Release();

            // A model listing only ocr can't serve table recognition, so this object refuses
            // Predict too.
            var other = new ComDocumentAITableRec(TestFiles.ModelServing("ocr"), true, true);
            Assert.Empty(other.Predict(Ruled, true, true, TableType.UNKNOWN, out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
        }
    }
}
