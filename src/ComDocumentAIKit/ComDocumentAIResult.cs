using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Permissions;

namespace ComDocumentAIKit
{
    /// <summary>
    /// Holds the result types returned to callers. Each nested result keeps a ret code that starts
    /// at a "nothing found" value and can only be changed inside its own class, because the setters
    /// are private.
    /// </summary>
    public class ComDocumentAIResult
    {
        /// <summary>
        /// Image processing result
        /// </summary>
        internal class ImageProcessResult
        {
            /// <summary>
            /// Raw bytes of the processed image. This starts empty rather than null, so callers can
            /// read Count without a null check.
            /// </summary>
            public List<byte> img        /*NOLINT*/ { get; set; }
            /// <summary>
            /// These are the only values that ToString prints. The image bytes are never printed.
            /// </summary>
            public List<long> processSizeInfo /*NOLINT*/ { get; set; }
            public PROCESSCODE ret       /*NOLINT*/ { get; private set; }

            public ImageProcessResult() {
                img = new List<byte>();
                processSizeInfo = new List<long>();
                // The status starts as PROCESS_NO_OBJECT. Nothing shown ever changes it.
                ret = PROCESSCODE.PROCESS_NO_OBJECT;
            }

            /// <summary>
            /// Joins the size values with commas and ends with a newline. For sizes {640, 480} it
            /// gives "ImageProcessResult(640,480)". With an empty list it gives
            /// "ImageProcessResult()".
            /// </summary>
            public override string ToString() {
                var result = "ImageProcessResult(";
                var num_c = processSizeInfo.Count;
                for (var i = 0; i < num_c; ++i)
                {
                    // The last element gets no comma, so the list never ends with a separator.
                    if (i < num_c - 1)
                    {
                        result += processSizeInfo[i] + ",";
                    }
                    else
                    {
                        result += processSizeInfo[i];
                    }
                }
                result += ")\n";
                return result;
            }
        }

        /// <summary>
        /// Object detection algorithm result
        /// </summary>
        public class DetectionResult
        {
            /// <summary>
            /// Expected to hold xmin, ymin, xmax and ymax in that order, as the ToString header
            /// describes.
            /// </summary>
            private float[] _boxes;
            /// <summary>
            /// This is a single score for one detected object, even though the name is plural.
            /// </summary>
            private float _scores;
            /// <summary>
            /// This is a single label string, even though the name is plural.
            /// </summary>
            private string _labels;
            private PROCESSCODE _ret;
            public float[] boxes
            {
                get { return _boxes; }
                set { _boxes = value; }
            }
            public float scores
            {
                get { return _scores; }
                set { _scores = value; }
            }
            public string labels
            {
                get { return _labels; }
                set { _labels = value; }
            }
            internal PROCESSCODE ret
            {
                get { return _ret; }
                private set { _ret = value; }
            }
            /// <summary>
            /// detection result
            /// </summary>
            public DetectionResult() {
                // Starts as four zeros, so ToString can index 0 to 3 before any real box has been
                // assigned.
                boxes = new float[4];
                // The default status is PROCESS_BLACK_OR_WHITE_IMG. No setter reachable from
                // outside the class can change it.
                ret = PROCESSCODE.PROCESS_BLACK_OR_WHITE_IMG;
            }

            /// <summary>
            /// The finalizer drops the box array without clearing it, as a caller may still hold it.
            /// </summary>
            ~DetectionResult() {
                if (boxes != null) {
                    boxes = null;
                }
            }

            public override string ToString() {
                var result = "DetectionResult: [xmin, ymin, xmax, ymax, score, label_id]\n";
                // If boxes is null, only the header line is returned. Any non-null array shorter
                // than four elements throws IndexOutOfRangeException here.
                if (boxes != null)
                {
                    // The first separator is "," with no space, while the others are ", ". The
                    // label is printed as text, not as a numeric id.
                    result += boxes[0] + "," + boxes[1] + ", " +
                        boxes[2] + ", " + boxes[3] + ", " + scores + ", " + labels + "\n";
                }
                return result;
            }
        }

        /// <summary>
        /// Ocr model result
        /// </summary>
        public class OCRResult
        {
            /// <summary>
            /// Four corner points stored as x,y pairs, so eight ints in all:
            /// x0,y0,x1,y1,x2,y2,x3,y3.
            /// </summary>
            private int[] _boxes;
            private string _text;
            private float _rec_scores;
            private float _cls_scores;
            /// <summary>
            /// This is a single class label stored as an int, even though the name is plural.
            /// </summary>
            private int _cls_labels;
            private PROCESSCODE _ret;
            public int[] boxes
            {
                get { return _boxes; }
                set { _boxes = value; }
            }
            public string text
            {
                get { return _text; }
                set { _text = value; }
            }
            public float rec_scores
            {
                get { return _rec_scores; }
                set { _rec_scores = value; }
            }
            public float cls_scores
            {
                get { return _cls_scores; }
                set { _cls_scores = value; }
            }
            public int cls_labels
            {
                get { return _cls_labels; }
                set { _cls_labels = value; }
            }
            internal PROCESSCODE ret
            {
                get { return _ret; }
                private set { _ret = value; }
            }
            public OCRResult() {
                // Starts as eight zeros, which is what lets ToString read indices 0 to 7 safely.
                boxes = new int[8];
                // The default status is PROCESS_NO_TEXT.
                ret = PROCESSCODE.PROCESS_NO_TEXT;
            }
            ~OCRResult() {
                if (boxes != null) {
                    boxes = null;
                }
            }
            /// <summary>
            /// The output is chosen by which parts are present. A box array takes precedence.
            /// Otherwise the method falls back on whether the recognition and classification scores
            /// are positive.
            /// </summary>
            public override string ToString() {
                var result = "";
                // When boxes is non-null, both the recognition and classification text are always
                // printed, whatever their scores. A non-null array shorter than eight elements
                // throws IndexOutOfRangeException.
                if (boxes != null)
                {
                    var boxes_result = "";
                    boxes_result += "det boxes: [";
                    // Prints four points from consecutive pairs. For example, i = 2 reads indices
                    // 4 and 5.
                    for (var i = 0; i < 4; i++)
                    {
                        boxes_result += "[" + boxes[i * 2] + "," + boxes[(i * 2) + 1] + "]";
                        if (i != 3) boxes_result += ",";
                    }
                    boxes_result += "]";
                    result += boxes_result;
                    result += "rec text: " + text + " rec score:" + rec_scores + " ";
                    result += "cls label: " + cls_labels + " cls score: " + cls_scores;
                    result += "\n";
                    return result;
                }
                else if (rec_scores > 0 && cls_scores > 0)
                {
                    var str = "";
                    str += "rec text: " + text + " rec score:" + rec_scores + " ";
                    str += "cls label: " + cls_labels + " cls score: " + cls_scores;
                    str += "\n";
                    return str;
                }
                else if (rec_scores == 0 && cls_scores > 0)
                {
                    var str = "";
                    str += "cls label: " + cls_labels + " cls score: " + cls_scores;
                    str += "\n";
                    return str;
                }
                else if (rec_scores > 0 && cls_scores == 0)
                {
                    var str = "";
                    str += "rec text: " + text + " rec score:" + rec_scores + " ";
                    str += "\n";
                    return str;
                }
                else
                {
                    result += "No Results!";
                }
                return result;
            }
        }

        /// <summary>
        /// Classification algorithm result
        /// </summary>
        internal class ClassifyResult
        {
            /// <summary>
            /// These three lists run in parallel. ToString assumes category_name and scores have at
            /// least as many entries as category_ids.
            /// </summary>
            public List<int> category_ids     /*NOLINT*/ { get; set; }
            public List<string> category_name /*NOLINT*/ { get; set; }
            public List<float> scores      /*NOLINT*/ { get; set; }
            /// <summary>
            /// The default status is PROCESS_NO_CATEGORY. The property is named r here, unlike the
            /// other result types.
            /// </summary>
            public PROCESSCODE r        /*NOLINT*/ { get; private set; }

            public ClassifyResult() {
                category_ids = new List<int>();
                category_name = new List<string>();
                scores = new List<float>();
                r = PROCESSCODE.PROCESS_NO_CATEGORY;
            }
            public override string ToString() {
                var result = "ClassifyResult: [label_id, label_name, score]\n";
                for (var i = 0; i < category_ids.Count; i++) {
                    // Throws ArgumentOutOfRangeException if either parallel list is shorter than
                    // category_ids.
                    result += category_ids[i] + "," + category_name[i] + ", " + scores[i] + "\n";
                }
                return result;
            }
        }

        /// <summary>
        /// TableRecResult:
        /// bounding box result of a table detected in the image;
        /// the table's html, contained in <table></table>;
        /// the row count of the recognized table;
        /// the col count of the recognized table;
        /// the angle that the table is titlted;
        /// the table type;
        /// the index of the table in one image;
        /// </summary>
        public class TableRecResult
        {
            /// <summary>
            /// Expected to hold the table's left, top, right and bottom edges.
            /// </summary>
            private int[] _bound;
            private List<int> _height_of_rows;
            private List<int> _width_of_cols;
            /// <summary>
            /// Has one inner list per entry in cells, in the same order. Each tuple holds a text,
            /// its box, and its confidence.
            /// </summary>
            private List<List<Tuple<string, int[], float>>> _cells_text;
            /// <summary>
            /// Each entry holds a line's endpoints as xmin, ymin, xmax and ymax.
            /// </summary>
            private List<int[]> _horizon_lines;
            private List<int[]> _vertical_lines;
            /// <summary>
            /// Each tuple holds the cell's grid span (row1, col1, row2, col2), then its bounding
            /// box, then its text.
            /// </summary>
            private List<Tuple<int[], int[], string>> _cells;
            private string _table_type;
            private string _json_str;
            private string _html_str;
            private PROCESSCODE _ret;
            /// <summary>
            /// These are public fields, not properties, so they have no accessor logic.
            /// </summary>
            public int num;
            public int row_count;
            public int col_count;
            public float angle;
            public float confidence;
            public string table_type
            {
                get { return _table_type; }
                set { _table_type = value; }
            }
            public string json_str
            {
                get { return _json_str; }
                set { _json_str = value; }
            }
            public string html_str
            {
                get { return _html_str; }
                set { _html_str = value; }
            }
            public int[] bound
            {
                get { return _bound; }
                set { _bound = value; }
            }
            public List<int> height_of_rows
            {
                get { return _height_of_rows; }
                set { _height_of_rows = value; }
            }
            public List<int> width_of_cols
            {
                get { return _width_of_cols; }
                set { _width_of_cols = value; }
            }
            public List<List<Tuple<string, int[], float>>> cells_text
            {
                get { return _cells_text; }
                set { _cells_text = value; }
            }
            public List<int[]> horizon_lines
            {
                get { return _horizon_lines; }
                set { _horizon_lines = value; }
            }
            public List<int[]> vertical_lines
            {
                get { return _vertical_lines; }
                set { _vertical_lines = value; }
            }
            public List<Tuple<int[], int[], string>> cells
            {
                get { return _cells; }
                set { _cells = value; }
            }
            internal PROCESSCODE ret
            {
                get { return _ret; }
                private set { _ret = value; }
            }
            /// <summary>
            /// Every collection starts non-null and empty.
            /// </summary>
            public TableRecResult() {
                bound = new int[4];
                height_of_rows = new List<int>();
                width_of_cols = new List<int>();
                horizon_lines = new List<int[]>();
                vertical_lines = new List<int[]>();
                cells = new List<Tuple<int[], int[], string>>();
                cells_text = new List<List<Tuple<string, int[], float>>>();
                // The default status is PROCESS_INVALID_TABLE.
                ret = PROCESSCODE.PROCESS_INVALID_TABLE;
            }
            /// <summary>
            /// Drops the collections without clearing them, as a caller may still hold them.
            /// </summary>
            ~TableRecResult() {
                if (bound != null) {
                    bound = null;
                }
                height_of_rows = null;
                width_of_cols = null;
                horizon_lines = null;
                vertical_lines = null;
                cells = null;
                cells_text = null;
            }
            public override string ToString() {
                // Only the JSON form is printed. If json_str is null, just the header and a blank
                // line are printed.
                return "TableRecResult:\n" + json_str + "\n";
            }

        }

        /// <summary>
        /// Implement error code enumeration
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// Success
            /// </summary>
            e_SUCCESS = 0,
            
            /// <summary>
            /// Failed
            /// </summary>
            e_FAIL = -1,
            
            /// <summary>
            /// Invalid Arg
            /// </summary>
            e_INVALID_ARG = -2,

            /// <summary>
            /// Invalid Handle
            /// </summary>
            e_INVALID_HANDLE = -3,

            /// <summary>
            /// File Not Found
            /// </summary>
            e_FILE_NOT_FOUND = -4,

            /// <summary>
            /// Model does not match the license
            /// </summary>
            e_MODEL_LICENSE_MISMATCH = -20,

            /// <summary>
            /// Model parsing failed
            /// </summary>
            e_MODEL_INVALID_FORMAT = -21,

            /// <summary>
            /// The model processing algorithm is not supported
            /// </summary>
            e_MODEL_FUNCTION_UNSUPPORTED = -22,

            /// <summary>
            /// Model format is not supported
            /// </summary>
            e_MODEL_FORMAT_UNSUPPORTED = -23,

            /// <summary>
            /// SDK version mismatch with the model
            /// </summary>
            e_MODEL_SDK_MISMATCH = -24,

            /// <summary>
            /// The input image is empty
            /// </summary>
            e_IMAGE_DATA_EMPTY = -40,

            /// <summary>
            /// Image width or height error
            /// </summary>
            e_IMAGE_W_H_ERROR = -41,

            /// <summary>
            /// Unsupported image format
            /// </summary>
            e_IMAGE_UNSUPPORTED_FORMAT = -42,

            /// <summary>
            /// SDK function expired
            /// </summary>
            e_SDK_EXPIRE = -60,

            /// <summary>
            /// License has not been initialized
            /// </summary>
            e_LICENSE_UNINITIALIZED = -61,

            /// <summary>
            /// Missing parameter
            /// </summary>
            e_MISSING_ARG = -62,

            /// <summary>
            /// Invalid license
            /// </summary>
            e_LICENSE_INVALID = -100,

            /// <summary>
            /// license expired
            /// </summary>
            e_LICENSE_EXPIRE = -101,

            /// <summary>
            /// license platform is not compatible
            /// </summary>
            e_LICENSE_PLATFORM_UNSUPPORTED = -102,

            /// <summary>
            /// license api not supported
            /// </summary>
            e_LICENSE_UNSUPPORTED_API = -103,

            /// <summary>
            /// Invalid table
            /// </summary>
            e_INVALID_TABLE = -200,
        };

        /// <summary>
        /// implement return code enumeration from model processing
        /// </summary>
        internal enum PROCESSCODE
        {
            /// <summary>
            /// Success
            /// </summary>
            PROCESS_SUCCESS = 0,

            /// <summary>
            /// black image - Pure black or white image
            /// </summary>
            PROCESS_BLACK_OR_WHITE_IMG = 1,

            /// <summary>
            /// No test - No text is detected in the image
            /// </summary>
            PROCESS_NO_TEXT = 2,

            /// <summary>
            /// No target - No detection objects
            /// </summary>
            PROCESS_NO_OBJECT = 3,

            /// <summary>
            /// No category - No highly confidence objects
            /// </summary>
            PROCESS_NO_CATEGORY = 4,

            /// <summary>
            /// Failed to detect tables in the image
            /// </summary>
            PROCESS_INVALID_TABLE = 5,
        };
    }
}
