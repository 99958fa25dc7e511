/*
 * Turns native SDK result buffers into managed ComDocumentAIResult objects. Each Parse method
 * treats its pointer as a contiguous array of RowCount structs and reaches element i at base + i *
 * Marshal.SizeOf(struct). It copies each element out with Marshal.PtrToStructure and maps its
 * fields onto a result object. It then logs every finished result's ToString through the Logger
 * singleton at Info level and returns the list. A zero base pointer skips the copy step, so that
 * part contributes nothing. RowCount must not exceed the native array length, because nothing here
 * checks it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using ComDocumentAIKit;
using ComDocumentAIKit.NativeSDK;

namespace DocumentAI_Windows_NetFramework
{
    /// <summary>
    /// Holds only static converters. Deriving from ComDocumentAI lets them call
    /// ConvertIntPtrUTF8ToString unqualified.
    /// </summary>
    internal class ResultConverter : ComDocumentAI
    {
        /// <summary>
        /// Merges two parallel native arrays by index: DBPtr holds box quads and RecResultPtr holds
        /// recognition records, and row i of each describes the same text line. Either pointer may
        /// be zero. For example, with DBPtr zero and three recognition rows, the result is three
        /// OCRResults that keep the constructor's zeroed int[8] boxes but carry text and scores.
        /// </summary>
        internal static List<ComDocumentAIResult.OCRResult> ParseOCRResults(IntPtr DBPtr, IntPtr RecResultPtr, int RowCount)
        {
            var Rec_results = new List<ComDocumentAIResult.OCRResult>();
            if (DBPtr != IntPtr.Zero)
            {
                var resultData_DB =
                    new SDK_Data_Quad[RowCount];
                for (var i = 0; i < resultData_DB.Length; ++i)
                {
                    resultData_DB[i] = new SDK_Data_Quad();
                }
                for (var i = 0; i < RowCount; i++)
                {

                    var ocr_result = new ComDocumentAIResult.OCRResult();
                    // The element address is the base plus i element sizes; for i = 2 that is
                    // DBPtr + 2 * SizeOf(SDK_Data_Quad). ToInt64 keeps the arithmetic 64-bit
                    // before it is cast back to IntPtr.
                    resultData_DB[i] = ((SDK_Data_Quad)(Marshal.PtrToStructure((IntPtr)(DBPtr.ToInt64() + (i * Marshal.SizeOf(typeof(SDK_Data_Quad)))),
                            typeof(SDK_Data_Quad))));
                    // Replaces the default int[8]. OCRResult.ToString reads indices 0 to 7 as four
                    // x,y corner pairs, so points must hold at least eight ints.
                    ocr_result.boxes = resultData_DB[i].points;
                    Rec_results.Add(ocr_result);
                }
            }

            if (RecResultPtr != IntPtr.Zero)
            {
                var resultData_Rec = new RecResult[RowCount];
                for (var i = 0; i < resultData_Rec.Length; ++i)
                {
                    resultData_Rec[i] = new RecResult();
                }
                for (var i = 0; i < RowCount; i++)
                {
                    resultData_Rec[i] = ((RecResult)(Marshal.PtrToStructure((IntPtr)(RecResultPtr.ToInt64() + (i * Marshal.SizeOf(typeof(RecResult)))),
                            typeof(RecResult))));
                    // If a box was parsed at index i, that result is filled in. Otherwise a new
                    // result is appended, which keeps list index equal to i for every later row.
                    if (Rec_results.Count() > i)
                    {
                        Rec_results[i].text = ConvertIntPtrUTF8ToString(resultData_Rec[i].Text);
                        Rec_results[i].rec_scores = resultData_Rec[i].Score;
                        Rec_results[i].cls_labels = resultData_Rec[i].Cls_label;
                        // cls_scores is fixed at 1.0f rather than read from the record, so
                        // ToString's text-less branches see a positive classifier score.
                        Rec_results[i].cls_scores = 1.0f;
                    }
                    else
                    {
                        var ocr_result = new ComDocumentAIResult.OCRResult();
                        ocr_result.text = ConvertIntPtrUTF8ToString(resultData_Rec[i].Text);
                        ocr_result.rec_scores = resultData_Rec[i].Score;
                        ocr_result.cls_labels = resultData_Rec[i].Cls_label;
                        ocr_result.cls_scores = 1.0f;
                        Rec_results.Add(ocr_result);
                    }

                }
            }
            // Results are logged only after both passes, so each line shows the merged box and
            // text.
            foreach (var ocr_result in Rec_results)
            {
                Logger.Logger.Instance().Info(ocr_result.ToString());
            }
            return Rec_results;
        }

        /// <summary>
        /// Builds one DetectionResult per native DetResult, in array order. A zero pointer returns
        /// an empty list.
        /// </summary>
        internal static List<ComDocumentAIResult.DetectionResult> ParseDetectionResults(IntPtr DBPtr, int RowCount)
        {
            var Det_results = new List<ComDocumentAIResult.DetectionResult>();
            if (DBPtr != IntPtr.Zero)
            {
                var resultData_Det = new DetResult[RowCount];
                for (var i = 0; i < resultData_Det.Length; ++i)
                {
                    resultData_Det[i] = new DetResult();
                }
                for (var i = 0; i < RowCount; i++)
                {
                    resultData_Det[i] = ((DetResult)(Marshal.PtrToStructure((IntPtr)(DBPtr.ToInt64() + (i * Marshal.SizeOf(typeof(DetResult)))),
                        typeof(DetResult))));

                    // The box is stored as Left, Top, Right, Bottom, matching the xmin, ymin,
                    // xmax, ymax header that DetectionResult.ToString prints. Label text comes
                    // through the inherited pointer-to-string converter.
                    var det_result = new ComDocumentAIResult.DetectionResult
                    {
                        labels = ConvertIntPtrUTF8ToString(resultData_Det[i].Label),
                        boxes = new[] { resultData_Det[i].Box.Left, resultData_Det[i].Box.Top, resultData_Det[i].Box.Right, resultData_Det[i].Box.Bottom },
                        scores = resultData_Det[i].Score
                    };
                    Det_results.Add(det_result);
                }
            }
            foreach (var det_result in Det_results)
            {
                Logger.Logger.Instance().Info(det_result.ToString());
            }
            return Det_results;
        }

        /// <summary>
        /// Copies each native TableResult, then follows its nested pointers for row heights, column
        /// widths, horizontal and vertical lines, cells, and per-cell texts.
        /// </summary>
        internal static List<ComDocumentAIResult.TableRecResult> ParseTableResults(IntPtr TableResultPtr, int RowCount)
        {
            var TR_results = new List<ComDocumentAIResult.TableRecResult>();
            if (TableResultPtr != IntPtr.Zero)
            {
                var resultData_TR = new TableResult[RowCount];
                for (var i = 0; i < resultData_TR.Length; ++i)
                {
                    resultData_TR[i] = new TableResult();
                }
                for (var i = 0; i < RowCount; i++)
                {
                    var tr_result = new ComDocumentAIResult.TableRecResult();
                    resultData_TR[i] = ((TableResult)(Marshal.PtrToStructure((IntPtr)(TableResultPtr.ToInt64() + (i * Marshal.SizeOf(typeof(TableResult)))),
                        typeof(TableResult))));
                    // Bounds use the same Left, Top, Right, Bottom order as the other converters.
                    tr_result.bound = new[] { resultData_TR[i].Bound.Left, resultData_TR[i].Bound.Top,
                         resultData_TR[i].Bound.Right, resultData_TR[i].Bound.Bottom };
                    tr_result.row_count = resultData_TR[i].Row_count;
                    tr_result.col_count = resultData_TR[i].Col_count;
                    tr_result.angle = resultData_TR[i].Angle;
                    tr_result.table_type = ConvertIntPtrUTF8ToString(resultData_TR[i].Table_type);
                    tr_result.num = resultData_TR[i].Num;
                    // Html and Json are marshalled straight into managed strings by the struct
                    // layout, while Table_type goes through the UTF-8 converter.
                    tr_result.html_str = resultData_TR[i].Html;
                    tr_result.json_str = resultData_TR[i].Json;
                    tr_result.confidence = resultData_TR[i].Confidence;


                    // A table is kept only when both Html and Json are non-null; any other table
                    // is dropped, not added empty. For example, if RowCount is 3 and the second
                    // table lacks Json, two results are returned.
                    if (tr_result.html_str != null && tr_result.json_str != null)
                    {
                        for (var h = 0; h < tr_result.row_count; h++)
                        {
                            // H_row points to row_count ints. Marshal.SizeOf(int) is 4, so h = 2
                            // reads at H_row + 8.
                            tr_result.height_of_rows.Add((int)System.Runtime.InteropServices.Marshal.PtrToStructure(resultData_TR[i].H_row + h * System.Runtime.InteropServices.Marshal.SizeOf(typeof(int)), typeof(int)));
                        }
                        for (var w = 0; w < tr_result.col_count; w++)
                        {
                            // W_col is read the same way, with col_count ints.
                            tr_result.width_of_cols.Add((int)System.Runtime.InteropServices.Marshal.PtrToStructure(resultData_TR[i].W_col + w * System.Runtime.InteropServices.Marshal.SizeOf(typeof(int)), typeof(int)));
                        }

                        var horizon_line = new TableLine[resultData_TR[i].Num_hline];
                        for (var h = 0; h < resultData_TR[i].Num_hline; ++h)
                        {
                            horizon_line[h] = new TableLine();
                        }
                        for (var h = 0; h < resultData_TR[i].Num_hline; h++)
                        {
                            horizon_line[h] = ((TableLine)(Marshal.PtrToStructure(resultData_TR[i].H_line + h * Marshal.SizeOf(typeof(TableLine)),
                                typeof(TableLine))));
                            // Each line is flattened to a four-element array of Xmin, Ymin, Xmax,
                            // Ymax.
                            tr_result.horizon_lines.Add(new[] { horizon_line[h].Xmin, horizon_line[h].Ymin, horizon_line[h].Xmax, horizon_line[h].Ymax });
                        }

                        var vertical_line = new TableLine[resultData_TR[i].Num_vline];
                        for (var v = 0; v < resultData_TR[i].Num_vline; ++v)
                        {
                            vertical_line[v] = new TableLine();
                        }
                        for (var v = 0; v < resultData_TR[i].Num_vline; v++)
                        {
                            vertical_line[v] = ((TableLine)(Marshal.PtrToStructure(resultData_TR[i].V_line + v * Marshal.SizeOf(typeof(TableLine)),
                                typeof(TableLine))));
                            tr_result.vertical_lines.Add(new[] { vertical_line[v].Xmin, vertical_line[v].Ymin, vertical_line[v].Xmax, vertical_line[v].Ymax });
                        }

                        var cell = new TableCell[resultData_TR[i].Num_cell];
                        for (var c = 0; c < resultData_TR[i].Num_cell; ++c)
                        {
                            cell[c] = new TableCell();
                        }
                        for (var c = 0; c < resultData_TR[i].Num_cell; c++)
                        {
                            cell[c] = ((TableCell)(Marshal.PtrToStructure(resultData_TR[i].Cell + c * Marshal.SizeOf(typeof(TableCell)),
                                typeof(TableCell))));
                            // Each cell becomes a tuple of its grid span (Row1, Col1, Row2, Col2),
                            // its pixel box, and its PText.
                            tr_result.cells.Add(
                                new Tuple<int[], int[], string>(
                                    new[] { cell[c].Row1, cell[c].Col1, cell[c].Row2, cell[c].Col2 },
                                    new[] { cell[c].Bbox.Left, cell[c].Bbox.Top, cell[c].Bbox.Right, cell[c].Bbox.Bottom },
                                    cell[c].PText));

                            // The cell's Text pointer addresses Text_count TableCellText entries,
                            // which are walked with the same base + index * size stepping.
                            var cell_text = new TableCellText[cell[c].Text_count];
                            for (var t = 0; t < cell[c].Text_count; ++t)
                            {
                                cell_text[t] = new TableCellText();
                            }
                            var texts = new List<Tuple<string, int[], float>>();
                            for (var t = 0; t < cell[c].Text_count; t++)
                            {
                                cell_text[t] = ((TableCellText)(Marshal.PtrToStructure(cell[c].Text + t * Marshal.SizeOf(typeof(TableCellText)),
                                    typeof(TableCellText))));
                                texts.Add(
                                    new Tuple<String, int[], float>(
                                        cell_text[t].pText,
                                        new[] { cell_text[t].Bbox.Left, cell_text[t].Bbox.Top, cell_text[t].Bbox.Right, cell_text[t].Bbox.Bottom },
                                        cell_text[t].Conf));
                            }
                            // cells_text gains exactly one list per cell, in the same order as
                            // cells, so cells_text[c] belongs to cells[c]. A cell with Text_count
                            // 0 contributes an empty list.
                            tr_result.cells_text.Add(texts);
                        }
                        TR_results.Add(tr_result);
                    }
                }
            }
            // TableRecResult.ToString prints only json_str, so the log holds the JSON for each
            // kept table.
            foreach (var tr_result in TR_results)
            {
                Logger.Logger.Instance().Info(tr_result.ToString());
            }
            return TR_results;
        }
    }
}
