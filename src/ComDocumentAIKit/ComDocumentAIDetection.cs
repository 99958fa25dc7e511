/*
 * Wraps two native detection models, layout analysis and stamp detection, both created from one
 * model path and kept as unmanaged handles. Each public inference method first checks that its
 * handle is non-zero. It then loads the image into an SDK_Data_ImageData through the inherited
 * LoadData, runs the native infer call, converts the returned buffer with
 * ResultConverter.ParseDetectionResults, and frees both the native result and the image. Errors
 * come back through the out parameter rather than as exceptions. A failed or unlicensed
 * construction leaves a zero handle, which makes the matching methods return an empty list.
 * Release frees both handles and zeroes them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ComDocumentAIKit.NativeSDK;
using DocumentAI_Windows_NetFramework;
using System.Text;

namespace ComDocumentAIKit
{
    public class ComDocumentAIDetection : ComDocumentAI
    {
        /// <summary>
        /// Native layout-analysis model handle; IntPtr.Zero means the model was never created or
        /// has been released, and both LayoutAnalysis overloads test for that before use.
        /// </summary>
        internal IntPtr model_layout_analysis;
        /// <summary>
        /// Native stamp-detection model handle, with the same zero-means-unusable rule, checked by
        /// both StampDetection overloads.
        /// </summary>
        internal IntPtr model_stamp_detection;

        /// <summary>
        /// The layout-analysis handle, which table recognition borrows.
        /// </summary>
        internal IntPtr GetObject()
        {
            return model_layout_analysis;
        }

        /// <summary>
        /// The native entry points take the model path as a byte array and return an int status
        /// that callers cast to ComDocumentAIResult.ErrorCode; the infer calls hand back a native
        /// result buffer and its element count, which must later be passed to
        /// detection_release_result.
        /// </summary>
        [DllImport("DocumentAI.dll", EntryPoint = "sdk_detection_layout_analysis_create")]
        private static extern int detection_layout_analysis_create(byte[] model_path, out IntPtr model);
        [DllImport("DocumentAI.dll", EntryPoint = "sdk_detection_layout_analysis_infer")]
        private static extern int detection_layout_analysis_infer(ref IntPtr model, ref SDK_Data_ImageData image,
            out IntPtr results, out int results_length);
        [DllImport("DocumentAI.dll", EntryPoint = "sdk_detection_seal_create")]
        private static extern int detection_seal_create(byte[] model_path, out IntPtr model);
        [DllImport("DocumentAI.dll", EntryPoint = "sdk_detection_seal_infer")]
        private static extern int detection_seal_infer(ref IntPtr model, ref SDK_Data_ImageData image,
            out IntPtr results, out int results_length);
        [DllImport("DocumentAI.dll", EntryPoint = "sdk_detection_release_result")]
        private static extern int detection_release_result(IntPtr results);


        /// <summary>
        /// Used by the helper factory when no license is active: both handles stay zero, so every
        /// inference call reports e_MODEL_FUNCTION_UNSUPPORTED and returns an empty list.
        /// </summary>
        internal ComDocumentAIDetection() 
        {
            model_layout_analysis = IntPtr.Zero;
            model_stamp_detection = IntPtr.Zero;
        }
        /// <summary>
        /// After Release has run, both fields are zero, so the finalizer then frees nothing.
        /// </summary>
        ~ComDocumentAIDetection()
        {
            if (model_stamp_detection != IntPtr.Zero)
            {
                ReleaseObject(ref model_stamp_detection);
            }
        }
        /// <summary>
        /// Builds both models from the same path, and each create can fail on its own, so one model
        /// may work while the other does not. err_ ends up holding the status of the second,
        /// stamp-detection create.
        /// </summary>
        public ComDocumentAIDetection(string model)
        {
            // The appended null character terminates the UTF-8 string for native code, since a
            // byte[] carries no terminator of its own.
            err_ = (ComDocumentAIResult.ErrorCode)detection_layout_analysis_create(Encoding.UTF8.GetBytes(model + "\0"), out model_layout_analysis);
            if (err_ != ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                // Forced back to zero whatever the native call wrote, so the guard in
                // LayoutAnalysis rejects this object.
                model_layout_analysis = IntPtr.Zero;
                Logger.Logger.Instance().Warn("Failed to create the layout_analysis model, you will get an invalid object, please make sure the input model is correct, you can view the model information through the GetModelInfo interface. error code: " + err_.ToString());
            }

            err_ = (ComDocumentAIResult.ErrorCode)detection_seal_create(Encoding.UTF8.GetBytes(model + "\0"), out model_stamp_detection);
            if (err_ != ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                model_stamp_detection = IntPtr.Zero;
                Logger.Logger.Instance().Warn("Failed to create the stamp_detection model, you will get an invalid object, please make sure the input model is correct, you can view the model information through the GetModelInfo interface. error code: " + err_.ToString());
            }
        }
        /// <summary>
        /// Runs layout analysis on an image file. err holds the unsupported-model code if the
        /// handle is zero, otherwise the image-load code, otherwise the native inference status;
        /// the list stays empty unless inference is reached.
        /// </summary>
        public List<ComDocumentAIResult.DetectionResult> LayoutAnalysis(string image_path, out ComDocumentAIResult.ErrorCode err)
        {
            if (model_layout_analysis == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.DetectionResult>();
            }
            List<ComDocumentAIResult.DetectionResult> result = new List<ComDocumentAIResult.DetectionResult>();

            int img_err;
            SDK_Data_ImageData image = LoadData(image_path, out img_err);
            err = (ComDocumentAIResult.ErrorCode)img_err;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                IntPtr data;
                int size;
                err = (ComDocumentAIResult.ErrorCode)detection_layout_analysis_infer(ref model_layout_analysis, ref image, out data, out size);
                // The list is built from the native buffer before detection_release_result frees
                // it, so this parse must stay ahead of the release call.
                result = ResultConverter.ParseDetectionResults(data, size);
                detection_release_result(data);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            // Runs on both the success and load-failure paths, so each LoadData is paired with one
            // ReleaseData.
            ReleaseData(ref image);
            return result;
        }

        /// <summary>
        /// Frees whichever native models exist, since either may already be zero from a failed
        /// create; zeroing afterwards makes a second Release call and the finalizer skip the frees.
        /// </summary>
        public void Release()
        {
            // release all model
            if (model_layout_analysis != IntPtr.Zero)
            {
                ReleaseObject(ref model_layout_analysis);
            }
            if (model_stamp_detection != IntPtr.Zero)
            {
                ReleaseObject(ref model_stamp_detection);
            }
            model_layout_analysis = model_stamp_detection = IntPtr.Zero;
        }
        /// <summary>
        /// Same flow as the path overload, but the image comes from an in-memory encoded byte array
        /// with data.Length as its size; a null array throws at data.Length once the handle check
        /// has passed.
        /// </summary>
        public List<ComDocumentAIResult.DetectionResult> LayoutAnalysis(byte[] data, out ComDocumentAIResult.ErrorCode err)
        {
            if (model_layout_analysis == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.DetectionResult>();
            }
            List<ComDocumentAIResult.DetectionResult> result = new List<ComDocumentAIResult.DetectionResult>();
            int img_err;
            SDK_Data_ImageData image = LoadData(data, data.Length, out img_err);
            err = (ComDocumentAIResult.ErrorCode)img_err;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                IntPtr data_i;
                int size;
                err = (ComDocumentAIResult.ErrorCode)detection_layout_analysis_infer(ref model_layout_analysis, ref image, out data_i, out size);
                result = ResultConverter.ParseDetectionResults(data_i, size);
                detection_release_result(data_i);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return result;
        }

        /// <summary>
        /// Stamp detection on an image file; the err values and empty-list cases follow
        /// LayoutAnalysis, using the stamp-detection handle and the native seal calls.
        /// </summary>
        public List<ComDocumentAIResult.DetectionResult> StampDetection(string image_path, out ComDocumentAIResult.ErrorCode err)
        {
            if (model_stamp_detection == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.DetectionResult>();
            }
            List<ComDocumentAIResult.DetectionResult> result = new List<ComDocumentAIResult.DetectionResult>();

            int img_err;
            SDK_Data_ImageData image = LoadData(image_path, out img_err);
            err = (ComDocumentAIResult.ErrorCode)img_err;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                IntPtr data;
                int size;
                err = (ComDocumentAIResult.ErrorCode)detection_seal_infer(ref model_stamp_detection, ref image, out data, out size);
                result = ResultConverter.ParseDetectionResults(data, size);
                detection_release_result(data);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return result;
        }

        /// <summary>
        /// In-memory variant of StampDetection; a null array throws at data.Length after the handle
        /// check.
        /// </summary>
        public List<ComDocumentAIResult.DetectionResult> StampDetection(byte[] data, out ComDocumentAIResult.ErrorCode err)
        {
            if (model_stamp_detection == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return new List<ComDocumentAIResult.DetectionResult>();
            }
            List<ComDocumentAIResult.DetectionResult> result = new List<ComDocumentAIResult.DetectionResult>();

            int img_err;
            SDK_Data_ImageData image = LoadData(data, data.Length, out img_err);
            err = (ComDocumentAIResult.ErrorCode)img_err;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                IntPtr data_i;
                int size;
                err = (ComDocumentAIResult.ErrorCode)detection_seal_infer(ref model_stamp_detection, ref image, out data_i, out size);
                result = ResultConverter.ParseDetectionResults(data_i, size);
                detection_release_result(data_i);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return result;
        }
    }
}
