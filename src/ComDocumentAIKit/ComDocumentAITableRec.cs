using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using DocumentAI_Windows_NetFramework;
using ComDocumentAIKit.NativeSDK;
using static ComDocumentAIKit.ComDocumentAIOCR;
using static ComDocumentAIKit.ComDocumentAIResult;

namespace ComDocumentAIKit
{
    /// <summary>
    /// Table recognition over a native session held in inst_. A zero inst_ marks an unusable
    /// object, so every public method checks it first.
    /// </summary>
    public class ComDocumentAITableRec:ComDocumentAI
    {
        /// <summary>
        /// Identifier categories of tables
        /// </summary>
        public enum TableType
        {
            /// <summary>
            /// Unknown table type
            /// </summary>
            UNKNOWN = 0,
            /// <summary>
            /// Ordinary form
            /// </summary>
            STANDARD =  1,
            /// <summary>
            /// Borderless table
            /// </summary>
            RIMLESS = 2
        }
        /// <summary>
        /// The model path goes over as raw bytes. The two flags are marshalled as 4-byte Win32 BOOL
        /// values, so the native signature must take int-sized booleans.
        /// </summary>
        [DllImport(@"DocumentAI.dll", EntryPoint = "sdk_table_rec_create")]
        private static extern int sdk_table_rec_create(byte[] model, out IntPtr det_session,[MarshalAs(UnmanagedType.Bool)] bool enable_table_detection, [MarshalAs(UnmanagedType.Bool)] bool enable_ocr_rec, Language language);
        [DllImport(@"DocumentAI.dll", EntryPoint = "sdk_table_rec_create_by_handle")]
        private static extern int sdk_table_rec_create_by_handle(out IntPtr table_session,ref IntPtr det_session, ref IntPtr ocr_session);
        /// <summary>
        /// Any results the engine returns stay in native memory until sdk_table_rec_release_result
        /// is called with the same pointer and count.
        /// </summary>
        [DllImport(@"DocumentAI.dll", EntryPoint = "sdk_table_rec_infer")]
        private static extern int sdk_table_rec_infer(ref IntPtr table_inst, ref SDK_Data_ImageData image_data, out IntPtr results, out int num, [MarshalAs(UnmanagedType.Bool)] bool enable_table_detection, [MarshalAs(UnmanagedType.Bool)] bool enable_ocr, int table_type);
        [DllImport(@"DocumentAI.dll", EntryPoint = "sdk_table_rec_release_result")]
        private static extern int sdk_table_rec_release_result(ref IntPtr results, int num);
        /// <summary>
        /// Leaves inst_ zero, so Predict reports e_MODEL_FUNCTION_UNSUPPORTED until a handle is
        /// assigned.
        /// </summary>
        internal ComDocumentAITableRec() { 
            inst_ = IntPtr.Zero;
        }
        /// <summary>
        /// Instantiate a table recognition object
        /// </summary>
        /// <param name="model">OCR model, the input model is the local full path of the decompressed model file</param>
        /// <param name="enable_table_detection">Do you need table detection</param>
        /// <param name="enable_ocr_rec">Do you need optical character recognition</param>
        /// <param name="language">If you do not know the type of language in the image, please fill in Language.UNKNOWN</param>
        public ComDocumentAITableRec(string model,bool enable_table_detection,bool enable_ocr_rec,Language language = Language.UNKNOWN)
        {
            // The path is encoded as zero-terminated UTF-8 so that non-ASCII paths reach the engine as bytes.
            err_ = (ErrorCode)sdk_table_rec_create(Encoding.UTF8.GetBytes(model + "\0"),out inst_, enable_table_detection,enable_ocr_rec,language);
            // Creation never throws. On failure the handle is reset to zero, so Predict and
            // Release treat the object as invalid, and the caller must check the warning or the
            // error code.
            if (err_ != ErrorCode.e_SUCCESS) {
                inst_ = IntPtr.Zero;
                Logger.Logger.Instance().Warn("Failed to create the TableRec model, you will get an invalid object, please make sure the input model is correct, you can view the model information through the GetModelInfo interface. error code: "+ err_.ToString());
            }
        }
        /// <summary>
        /// Instantiate a table recognition object by detection object and ocr object
        /// </summary>
        /// <param name="ocr">The OCR session object created by the used</param>
        /// <param name="detection">The detection session object created by the used</param>
        public ComDocumentAITableRec(ComDocumentAIOCR ocr,ComDocumentAIDetection detection)
        {
            // Handles are copied into locals because ref parameters need variables.
            IntPtr ocr_item = ocr.GetObject();
            IntPtr detection_item = detection.GetObject();
            err_ = (ErrorCode)sdk_table_rec_create_by_handle(out inst_, ref detection_item, ref ocr_item);
            if (err_ != ErrorCode.e_SUCCESS) {
                inst_ = IntPtr.Zero;
                Logger.Logger.Instance().Warn("Failed to create the TableRec model, you will get an invalid object, please make sure the input model is correct, you can view the model information through the GetModelInfo interface. error code: " + err_.ToString());
            }
        }
        ~ComDocumentAITableRec() { }
        /// <summary>
        /// Release the underlying model
        /// </summary>
        public void Release()
        {
            // A second call to Release finds a zero handle and does nothing.
            if (inst_ != IntPtr.Zero)
            {
                ComDocumentAI.ReleaseObject(ref inst_);
            }
            inst_ = IntPtr.Zero;
        }
        /// <summary>
        /// Forecast table content in the image
        /// </summary>
        /// <param name="image_path">image path</param>
        /// <param name="enable_table_detection">Do you need table detection</param>
        /// <param name="enable_ocr">Do you need optical character recognition</param>
        /// <param name="table_type">The table type</param>
        /// <param name="err">Forecast status return value</param>
        /// <returns>Forecast result</returns>
        public List<TableRecResult> Predict(string image_path, bool enable_table_detection, bool enable_ocr,TableType table_type, out ErrorCode err)
        {
            // An unusable object returns an empty list, never null, and sets err to
            // e_MODEL_FUNCTION_UNSUPPORTED.
            if (inst_== IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<TableRecResult>();
            }
            // If loading or inference fails, this stays empty and err carries the failing code.
            List<TableRecResult> res = new List<TableRecResult>();
            int err_item;
            SDK_Data_ImageData sdk_image = ComDocumentAI.LoadData(image_path, out err_item);
            err = (ErrorCode)err_item;
            if (err == ErrorCode.e_SUCCESS)
            {
                IntPtr results;
                int num;
                err = (ErrorCode)sdk_table_rec_infer(ref inst_, ref sdk_image, out results, out num,enable_table_detection,enable_ocr, (int)table_type);
                if(err == ErrorCode.e_SUCCESS)
                {
                    // The native results must be converted before they are released. The release
                    // step frees the memory that ParseTableResults reads from.
                    res = ResultConverter.ParseTableResults(results, num);
                    sdk_table_rec_release_result(ref results,num);
                }
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            // Reached on every path after the load, including a failed load or a failed inference.
            ComDocumentAI.ReleaseData(ref sdk_image);
            return res;
        }
        /// <summary>
        /// Forecast table content in the image
        /// </summary>
        /// <param name="data">image data</param>
        /// <param name="enable_table_detection">Do you need table detection</param>
        /// <param name="enable_ocr">Do you need optical character recognition</param>
        /// <param name="table_type">The table type</param>
        /// <param name="err">Forecast status return value</param>
        /// <returns>Forecast result</returns>
        public List<TableRecResult> Predict(byte[] data,bool enable_table_detection, bool enable_ocr, TableType table_type, out ErrorCode err)
        {
            // An unusable object returns an empty list, never null, and sets err to
            // e_MODEL_FUNCTION_UNSUPPORTED.
            if (inst_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<TableRecResult>();
            }
            List<TableRecResult> res = new List<TableRecResult>();
            int err_item;
            // data.Length is read before any native call, so a null array throws here.
            SDK_Data_ImageData sdk_image = ComDocumentAI.LoadData(data,data.Length,out err_item);
            err = (ErrorCode)err_item;
            if (err == ErrorCode.e_SUCCESS)
            {
                IntPtr results;
                int num;
                err = (ErrorCode)sdk_table_rec_infer(ref inst_, ref sdk_image, out results, out num, enable_table_detection, enable_ocr, (int)table_type);
                if (err == ErrorCode.e_SUCCESS)
                {
                    // Converted before release, because the release frees the buffer being read.
                    res = ResultConverter.ParseTableResults(results, num);
                    sdk_table_rec_release_result(ref results, num);
                }
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            // Reached whether loading or inference succeeded or failed.
            ComDocumentAI.ReleaseData(ref sdk_image);
            return res;
        }
    }
}
