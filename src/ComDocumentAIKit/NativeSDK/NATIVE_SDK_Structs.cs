/*
 * Declares the enums and value types that mirror the native engine's memory layout for P/Invoke
 * calls. No StructLayout attribute is given, so C# sequential layout applies: the field order,
 * types and fixed array sizes here must match the native definitions exactly. Images are passed in
 * as SDK_Data_ImageData, and table results come back as TableResult records whose pointers lead
 * into native memory.
 */
using System;
using System.Runtime.InteropServices;

namespace ComDocumentAIKit.NativeSDK
{
    /// <summary>
    /// Members after e_Unknown take the implicit values 1 to 4, so inserting or reordering a member
    /// changes the number the engine receives.
    /// </summary>
    internal enum SDK_Data_PixelFormat
    {
        e_Unknown = 0,
        e_Gray,
        e_BGR,
        e_BGRA,
        e_RGB
    }

    internal struct SDK_Data_Box
    {
        public Int32 left;
        public Int32 top;
        public Int32 right;
        public Int32 bottom;
    }

    internal struct SDK_Data_PointF
    {
        public Single x;
        public Single y;
    }

    internal struct SDK_Data_Point
    {
        public Int32 x;
        public Int32 y;
    }

    internal struct SDK_Data_Quad
    {
        /// <summary>
        /// ByValArray with SizeConst 8 embeds eight Int32 values inline, which adds 32 bytes to the
        /// struct rather than a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public Int32[] points;
    }

    internal struct SDK_Data_ImageData
    {
        /// <summary>
        /// Pixel memory comes from LoadData, and TableRec hands the struct back to ReleaseData
        /// after inference, even when loading failed.
        /// </summary>
        public IntPtr data;
        public SDK_Data_PixelFormat format;
        public Int32 width;
        public Int32 height;
    };

    internal struct SDK_Data_Region
    {
        public SDK_Data_Point top_left;
        public SDK_Data_Point top_right;
        public SDK_Data_Point bottom_right;
        public SDK_Data_Point bottom_left;
        /// <summary>
        /// The image is embedded by value, so the region's size includes the whole image header.
        /// </summary>
        public SDK_Data_ImageData image;
    };

    internal struct SDK_Data_ResultInfo
    {
        public Int32 value0;
        public Int32 value1;
        public Int32 value2;
        public Int32 value3;
        public Int32 value4;
        public Int32 value5;
        public Single score0;
        public Single score1;
        /// <summary>
        /// The tag is a fixed 32-byte inline buffer, not a string, so decoding it is left to the
        /// reader.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] tag;
        /// <summary>
        /// LPStr fields are converted with the system ANSI code page, not UTF-8.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public String text0;
        [MarshalAs(UnmanagedType.LPStr)]
        public String text1;
        public IntPtr data0;
        public IntPtr data1;
        public IntPtr data2;
        public IntPtr data3;
        public IntPtr data4;
        /// <summary>
        /// The rect is embedded by value after five pointers, so its offset differs between 32-bit
        /// and 64-bit processes.
        /// </summary>
        public SDK_Data_Rect rect;
    }

    internal struct SDK_Data_ClassResult
    {
        /// <summary>
        /// This is a fixed 256-byte inline buffer, so the marshaled array always has 256 elements.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public Byte[] label;
        public Single score;
        public Int32 label_id;
    }

    internal struct SDK_Data_DetectionResult
    {
        public Single score;
        public Int32 label_id;
        [MarshalAs(UnmanagedType.LPStr)]
        public String label;
        public SDK_Data_Rect rect;
    }

    internal struct SDK_Data_TextResult
    {
        /// <summary>
        /// This is a fixed 128-byte inline buffer, not a pointer, so longer text cannot be
        /// represented.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public Byte[] text;
        public SDK_Data_Rect rect;
        public Single score;
    }

    internal struct SDK_Data_Rect
    {
        public Int32 x;
        public Int32 y;
        public Int32 width;
        public Int32 height;
    }

    internal struct SDK_Data_CellInfo
    {
        public Int32 row;
        public Int32 col;
        public Int32 row_span;
        public Int32 col_span;
        public Int32 cell_id;
        public Int32 parent_id;
        public Int32 level;
        public Int32 order;
        public Int32 type;
        [MarshalAs(UnmanagedType.LPStr)]
        public String text;       
        public IntPtr data;
        public SDK_Data_Rect rect;
    }

    /// <summary>
    /// One recognised line: its UTF-8 text, owned by the engine, its score and its cls label.
    /// </summary>
    internal struct RecResult
    {
        /// <summary>
        /// Kept as IntPtr so the marshaler does not convert the text; the reader decodes it.
        /// </summary>
        public IntPtr Text;
        public Single Score;
        public Int32 Cls_label;
    }

    internal struct DetBox
    {
        /// <summary>
        /// The detection box edges are floats, unlike the Int32 edges of TableBox.
        /// </summary>
        public Single Left;
        public Single Top;
        public Single Right;
        public Single Bottom;
    }

    internal struct DetResult
    {
        /// <summary>
        /// The label stays a raw pointer, unlike the LPStr label in SDK_Data_DetectionResult.
        /// </summary>
        public IntPtr Label;
        public DetBox Box;
        public Single Score;
    }

    internal struct TableBox
    {
        public Int32 Left;
        public Int32 Top;
        public Int32 Right;
        public Int32 Bottom;
    }

    internal struct TableLine
    {
        public Int32 Xmin;
        public Int32 Ymin;
        public Int32 Xmax;
        public Int32 Ymax;
    }

    internal struct TableCellText
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public String pText;
        public TableBox Bbox;
        public Single Conf;
    }

    internal struct TableCell
    {
        public Int32 Row1;
        public Int32 Col1;
        public Int32 Row2;
        public Int32 Col2;
        public TableBox Bbox;
        [MarshalAs(UnmanagedType.LPStr)]
        public String PText;
        public Int32 Text_count;
        /// <summary>
        /// Text is a raw pointer that the marshaler does not follow.
        /// </summary>
        public IntPtr Text;
    }

    /// <summary>
    /// One table; the arrays behind the pointers hold row_count, col_count, Num_hline, Num_vline
    /// and Num_cell entries.
    /// </summary>
    internal struct TableResult
    {
        public TableBox Bound;
        public Int32 Row_count;
        public Int32 Col_count;
        public Single Angle;
        /// <summary>
        /// This is a pointer, not the managed TableType enum that Predict passes in as an int.
        /// </summary>
        public IntPtr Table_type;
        public Int32 Num;
        [MarshalAs(UnmanagedType.LPStr)]
        public String Html;
        [MarshalAs(UnmanagedType.LPStr)]
        public String Json;
        public IntPtr H_row;
        public IntPtr W_col;
        public Int32 Num_hline;
        public IntPtr H_line;
        public Int32 Num_vline;
        public IntPtr V_line;
        public Int32 Num_cell;
        public IntPtr Cell;
        /// <summary>
        /// The offset of Confidence depends on every earlier field, including seven pointers whose
        /// size follows the process bitness.
        /// </summary>
        public Single Confidence;
    }
}
