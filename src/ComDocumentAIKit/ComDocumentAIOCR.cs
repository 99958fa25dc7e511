/*
 * Wraps a native OCR model handle created for a chosen Language. Predict runs the combined native
 * OCR call, DetPredict the detection call alone, and RecPredict the recognition call on the whole
 * input as one item; each accepts a file path or an in-memory byte array. The native result
 * buffers are turned into managed OCRResult lists by ResultConverter.ParseOCRResults and then
 * passed to the SDK's release calls. GetObject exposes the raw handle to other classes in the
 * assembly, and Release frees and zeroes it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using ComDocumentAIKit.NativeSDK;
using DocumentAI_Windows_NetFramework;

namespace ComDocumentAIKit
{
    public class ComDocumentAIOCR : ComDocumentAI
    {
        /// <summary>
        /// Passed to sdk_ocr_ocr_create as the enum's integer value, so these numbers have to match
        /// the language codes the native library expects; AUTO is just another value to this class.
        /// </summary>
        public enum Language
        {
            UNKNOWN = 0,
            CHINESE = 1,
            CHINESE_TRA = 2,
            ENGLISH = 3,
            KOREAN = 4,
            JAPANESE = 5,
            LATIN = 6,
            DEVANAGARI = 7,
            AUTO = 8,
        }
        /// <summary>
        /// Leaves the handle zero, so every prediction on an instance made this way returns
        /// e_MODEL_FUNCTION_UNSUPPORTED and an empty list.
        /// </summary>
        internal ComDocumentAIOCR()
        {
            detPtr_ = IntPtr.Zero;
        }
        public ComDocumentAIOCR(string model, Language language)
        {
            // The model string is NUL-terminated and UTF-8 encoded for the native call, and
            // language is marshalled as its integer value.
            err_ = (ComDocumentAIResult.ErrorCode)sdk_ocr_ocr_create(Encoding.UTF8.GetBytes(model + "\0"), out detPtr_, language);
            if (err_ != ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                // A zero handle marks the object invalid; every prediction method tests it before
                // touching native code.
                detPtr_ = IntPtr.Zero;
                Logger.Logger.Instance().Warn("Failed to create the OCR model, you will get an invalid object, please make sure the input model is correct, you can view the model information through the GetModelInfo interface. error code: " + err_.ToString());
            }
        }
        /// <summary>
        /// The OCR handle, which table recognition borrows.
        /// </summary>
        internal IntPtr GetObject()
        {
            // Returns zero after Release or a failed construction, so a borrower has to check it;
            // the handle is still freed by this object's Release.
            return detPtr_;
        }
        /// <summary>
        /// Frees the handle at most once and zeroes it, so repeated calls do nothing and later
        /// predictions take the invalid-object path.
        /// </summary>
        public void Release()
        {
            if (detPtr_ != IntPtr.Zero)
            {
                ReleaseObject(ref detPtr_);
            }
            detPtr_ = IntPtr.Zero;
        }
        /// <summary>
        /// Full OCR on an image file; returns the parsed results, or an empty list when the object
        /// is invalid or loading fails, with err carrying the load or inference code.
        /// </summary>
        public List<ComDocumentAIResult.OCRResult> Predict(string image_path, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.OCRResult>();
            }
            List<ComDocumentAIResult.OCRResult> rst = new List<ComDocumentAIResult.OCRResult>();
            int io;
            SDK_Data_ImageData image = LoadData(image_path, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                IntPtr det_rst;
                IntPtr rec_rst;
                int num_det = 0;
                // The native call reports num_det entries through det_rst and rec_rst, and
                // ParseOCRResults reads the two buffers together.
                err = (ComDocumentAIResult.ErrorCode)sdk_ocr_ocr_infer(ref detPtr_, ref image, out det_rst, out rec_rst, out num_det);
                // Parsing and both release calls run whatever code inference returned; err still
                // passes that code back to the caller.
                rst = ResultConverter.ParseOCRResults(det_rst, rec_rst, num_det);
                // Both result buffers are released only after ParseOCRResults has built the
                // managed list from them.
                sdk_ocr_det_release_result(det_rst);
                sdk_ocr_rec_release_result(rec_rst);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return rst;
        }
        /// <summary>
        /// Same pipeline with the image taken from data; a null array throws NullReferenceException
        /// at data.Length.
        /// </summary>
        public List<ComDocumentAIResult.OCRResult> Predict(byte[] data, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.OCRResult>();
            }
            List<ComDocumentAIResult.OCRResult> rst = new List<ComDocumentAIResult.OCRResult>();
            int io;
            SDK_Data_ImageData image = LoadData(data, data.Length, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                IntPtr det_rst;
                IntPtr rec_rst;
                int num_det = 0;
                err = (ComDocumentAIResult.ErrorCode)sdk_ocr_ocr_infer(ref detPtr_, ref image, out det_rst, out rec_rst, out num_det);
                rst = ResultConverter.ParseOCRResults(det_rst, rec_rst, num_det);
                sdk_ocr_det_release_result(det_rst);
                sdk_ocr_rec_release_result(rec_rst);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return rst;
        }
        /// <summary>
        /// Detection-only OCR; results come from the same parser, fed only the detection buffer.
        /// </summary>
        public List<ComDocumentAIResult.OCRResult> DetPredict(string image_path, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.OCRResult>();
            }
            List<ComDocumentAIResult.OCRResult> rst = new List<ComDocumentAIResult.OCRResult>();
            int io;
            SDK_Data_ImageData image = LoadData(image_path, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                IntPtr det_rst;
                // rec_rst is set to zero so ParseOCRResults receives no recognition buffer, and
                // only the detection release call follows.
                IntPtr rec_rst = IntPtr.Zero;
                int num_det = 0;
                err = (ComDocumentAIResult.ErrorCode)sdk_ocr_det_infer(ref detPtr_, ref image, out det_rst, out num_det);
                rst = ResultConverter.ParseOCRResults(det_rst, rec_rst, num_det);
                sdk_ocr_det_release_result(det_rst);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return rst;
        }
        public List<ComDocumentAIResult.OCRResult> DetPredict(byte[] data, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.OCRResult>();
            }
            List<ComDocumentAIResult.OCRResult> rst = new List<ComDocumentAIResult.OCRResult>();
            int io;
            SDK_Data_ImageData image = LoadData(data, data.Length, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                IntPtr det_rst;
                IntPtr rec_rst = IntPtr.Zero;
                int num_det = 0;
                err = (ComDocumentAIResult.ErrorCode)sdk_ocr_det_infer(ref detPtr_, ref image, out det_rst, out num_det);
                rst = ResultConverter.ParseOCRResults(det_rst, rec_rst, num_det);
                sdk_ocr_det_release_result(det_rst);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return rst;
        }
        /// <summary>
        /// Recognition only, on the whole input as one item; the list holds at most one OCRResult
        /// and is empty when the object is invalid, loading fails or recognition fails.
        /// </summary>
        public List<ComDocumentAIResult.OCRResult> RecPredict(string image_path, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.OCRResult>();
            }
            List<ComDocumentAIResult.OCRResult> rst = new List<ComDocumentAIResult.OCRResult>();
            int io;
            SDK_Data_ImageData image = LoadData(image_path, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                RecResult sub_rst;
                err = (ComDocumentAIResult.ErrorCode)sdk_ocr_rec_infer(ref detPtr_, ref image, out sub_rst);
                if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
                {
                    ComDocumentAIResult.OCRResult iterm = new ComDocumentAIResult.OCRResult();
                    // Text points to UTF-8 bytes in the native result and is converted to a
                    // managed string here.
                    iterm.text = ConvertIntPtrUTF8ToString(sub_rst.Text);
                    iterm.rec_scores = sub_rst.Score;
                    iterm.cls_labels = sub_rst.Cls_label;
                    // cls_scores is set to 1.0 rather than read from the result, while cls_labels
                    // is copied from Cls_label.
                    iterm.cls_scores = 1.0f;
                    rst.Add(iterm);
                }
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return rst;
        }
        /// <summary>
        /// Byte-array variant of RecPredict with the same at-most-one-item result.
        /// </summary>
        public List<ComDocumentAIResult.OCRResult> RecPredict(byte[] data, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.OCRResult>();
            }
            List<ComDocumentAIResult.OCRResult> rst = new List<ComDocumentAIResult.OCRResult>();
            int io;
            SDK_Data_ImageData image = LoadData(data, data.Length, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                RecResult sub_rst;
                err = (ComDocumentAIResult.ErrorCode)sdk_ocr_rec_infer(ref detPtr_, ref image, out sub_rst);
                if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
                {
                    ComDocumentAIResult.OCRResult iterm = new ComDocumentAIResult.OCRResult();
                    iterm.text = ConvertIntPtrUTF8ToString(sub_rst.Text);
                    iterm.rec_scores = sub_rst.Score;
                    iterm.cls_labels = sub_rst.Cls_label;
                    iterm.cls_scores = 1.0f;
                    rst.Add(iterm);
                }
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return rst;
        }

        /// <summary>
        /// Creates the OCR handle from a NUL-terminated UTF-8 model string and a Language value.
        /// </summary>
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_ocr_ocr_create(byte[] det_param, out IntPtr det_model, Language lang);
        /// <summary>
        /// Writes two native buffers and their entry count; callers pass each buffer to its
        /// matching release function.
        /// </summary>
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_ocr_ocr_infer(ref IntPtr det_model, ref SDK_Data_ImageData image, out IntPtr det_rst, out IntPtr rec_rst, out int num_det);
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_ocr_det_infer(ref IntPtr det_model, ref SDK_Data_ImageData image, out IntPtr det_rst, out int num_det);
        /// <summary>
        /// Fills a RecResult struct directly rather than returning a pointer to a result buffer.
        /// </summary>
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_ocr_rec_infer(ref IntPtr det_model, ref SDK_Data_ImageData image, out RecResult result);
        /// <summary>
        /// Release functions for the buffers written by the infer calls; callers ignore their int
        /// results.
        /// </summary>
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_ocr_det_release_result(IntPtr det_results);
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_ocr_rec_release_result(IntPtr rec_results);
    }
}
