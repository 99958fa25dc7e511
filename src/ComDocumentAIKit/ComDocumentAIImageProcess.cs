/*
 * Wraps two native document-image models, magic colour and dewarp, plus a grayscale conversion,
 * behind one managed class that holds a native handle for each model. The constructor builds both
 * handles from the same model string. Each operation first checks its handle, loads the input
 * through LoadData and runs the native call. It then either saves the result image to a path or
 * copies its pixels into a managed byte array. Every native image produced along the way, input
 * and output, is passed to ReleaseData before returning.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using ComDocumentAIKit.NativeSDK;

namespace ComDocumentAIKit
{
    public class ComDocumentAIImageProcess : ComDocumentAI
    {
        /// <summary>
        /// Leaves both handles at zero, so every operation on an instance made this way returns
        /// e_MODEL_FUNCTION_UNSUPPORTED.
        /// </summary>
        internal ComDocumentAIImageProcess()
        {
            detPtr_ = IntPtr.Zero;
            dwpPtr_ = IntPtr.Zero;
        }
        /// <summary>
        /// Frees only the dewarp handle, and only while it is still set; because Release zeroes
        /// dwpPtr_, a finalizer that runs after Release does nothing.
        /// </summary>
        ~ComDocumentAIImageProcess()
        {
            if (dwpPtr_ != IntPtr.Zero)
            {
                ReleaseObject(ref dwpPtr_);
            }
        }
        /// <summary>
        /// Builds both native models from one model string; they load independently, so one can
        /// fail while the other succeeds, and the object is then only partly usable, with each
        /// failed handle set to zero.
        /// </summary>
        public ComDocumentAIImageProcess(string model)
        {
            // The trailing NUL and UTF-8 encoding give the native create call a C string. err_
            // records this result, but the dewarp create below overwrites it, so after
            // construction err_ reflects only the dewarp model.
            err_ = (ComDocumentAIResult.ErrorCode)sdk_image_magic_color_create(Encoding.UTF8.GetBytes(model + "\0"), out detPtr_);
            if (err_ != ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                // Zeroing the handle on failure is what the operation guards test, so later
                // MagicColor and Grayscale calls return e_MODEL_FUNCTION_UNSUPPORTED instead of
                // passing a bad handle to native code.
                detPtr_ = IntPtr.Zero;
                Logger.Logger.Instance().Warn("Failed to create the magic_color model, you will get an invalid object, please make sure the input model is correct, you can view the model information through the GetModelInfo interface. error code: " + err_.ToString());
            }
            err_ = (ComDocumentAIResult.ErrorCode)sdk_image_dewarp_create(Encoding.UTF8.GetBytes(model + "\0"), out dwpPtr_);
            if (err_ != ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                dwpPtr_ = IntPtr.Zero;
                Logger.Logger.Instance().Warn("Failed to create the dewarp model, you will get an invalid object, please make sure the input model is correct, you can view the model information through the GetModelInfo interface. error code: " + err_.ToString());
            }
        }
        /// <summary>
        /// Frees each handle that is still set and then zeroes both, so calling Release twice does
        /// nothing more and the finalizer skips the dewarp handle afterwards.
        /// </summary>
        public void Release()
        {
            if (detPtr_ != IntPtr.Zero)
            {
                ReleaseObject(ref detPtr_);
            }
            if (dwpPtr_ != IntPtr.Zero)
            {
                ReleaseObject(ref dwpPtr_);
            }
            // Zeroing both after the conditional releases makes every later operation take the
            // invalid-object path.
            detPtr_ = dwpPtr_ = IntPtr.Zero;
        }
        /// <summary>
        /// Loads the image at image_path, runs magic-colour inference and writes the result to
        /// output_path only when inference succeeds and the path is non-empty, so an empty path
        /// runs the model but saves nothing. The returned code is the load code if loading failed,
        /// otherwise the inference code; the save step does not change it.
        /// </summary>
        public ComDocumentAIResult.ErrorCode MagicColor(string image_path, string output_path)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                return ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
            }
            int err;
            SDK_Data_ImageData image = LoadData(image_path, out err);
            if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                SDK_Data_ImageData rst;
                // detPtr_ is passed by ref, giving the native code the address of the handle field
                // rather than a copy of its value.
                err = sdk_image_magic_color_infer(ref detPtr_, ref image, out rst);
                // The && short-circuits, so output_path is read only after a successful inference;
                // a null path then throws NullReferenceException.
                if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS && output_path.Length > 0)
                {
                    save_image(ref rst, output_path);
                }
                // rst is passed to ReleaseData whether or not inference succeeded, so the native
                // result is handled on both paths.
                ReleaseData(ref rst);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            // The input image goes to ReleaseData on every path, including after a failed load, so
            // ReleaseData receives whatever LoadData returned.
            ReleaseData(ref image);
            return (ComDocumentAIResult.ErrorCode)err;
        }
        /// <summary>
        /// Returns the result pixels instead of saving them; err carries the load or inference
        /// code, and the array is empty on any failure, including an invalid object.
        /// </summary>
        public byte[] MagicColor(string image_path, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return Array.Empty<byte>();
            }
            byte[] bgr;
            int io;
            SDK_Data_ImageData image = LoadData(image_path, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                SDK_Data_ImageData rst;
                err = (ComDocumentAIResult.ErrorCode)sdk_image_magic_color_infer(ref detPtr_, ref image, out rst);
                if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
                {
                    // The copy length is width*height times the bytes of a pixel. For example,
                    // a 640x480 BGR result copies 921600 bytes starting at rst.data.
                    bgr = new byte[rst.width * rst.height * PixelSize(rst.format)];
                    // The copy has to happen before rst is passed to ReleaseData below, since bgr
                    // is the only managed copy of the result that survives the call.
                    Marshal.Copy(rst.data, bgr, 0, bgr.Length);
                }
                else
                {
                    bgr = Array.Empty<byte>();
                }
                ReleaseData(ref rst);
            }
            else
            {
                bgr = Array.Empty<byte>();
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return bgr;
        }
        /// <summary>
        /// Works like the path overload, but the image comes from data; data.Length is evaluated
        /// first, so a null array throws NullReferenceException before any native call.
        /// </summary>
        public ComDocumentAIResult.ErrorCode MagicColor(byte[] data, string output_path)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                return ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
            }
            int err;
            SDK_Data_ImageData image = LoadData(data, data.Length, out err);
            if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                SDK_Data_ImageData rst;
                err = sdk_image_magic_color_infer(ref detPtr_, ref image, out rst);
                if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS && output_path.Length > 0)
                {
                    save_image(ref rst, output_path);
                }
                ReleaseData(ref rst);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return (ComDocumentAIResult.ErrorCode)err;
        }
        /// <summary>
        /// Byte-in, byte-out magic colour. Pixels are copied as width * height * PixelSize(format)
        /// bytes, so a 1000x800 result whose format takes 3 bytes a pixel yields 2,400,000 bytes.
        /// </summary>
        public byte[] MagicColor(byte[] data, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return Array.Empty<byte>();
            }
            byte[] bgr;
            int io;
            SDK_Data_ImageData image = LoadData(data, data.Length, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                SDK_Data_ImageData rst;
                err = (ComDocumentAIResult.ErrorCode)sdk_image_magic_color_infer(ref detPtr_, ref image, out rst);
                if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
                {
                    bgr = new byte[rst.width * rst.height * PixelSize(rst.format)];
                    Marshal.Copy(rst.data, bgr, 0, bgr.Length);
                }
                else
                {
                    bgr = Array.Empty<byte>();
                }
                ReleaseData(ref rst);
            }
            else
            {
                bgr = Array.Empty<byte>();
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return bgr;
        }

        /// <summary>
        /// Uses only the dewarp handle, so it works even when the magic-colour model failed to
        /// load. The dewarp result wraps its image in rst.image, and that is what gets saved.
        /// </summary>
        public ComDocumentAIResult.ErrorCode Dewarp(string image_path, string output_path)
        {
            if (dwpPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                return ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
            }
            int err;
            SDK_Data_ImageData image = LoadData(image_path, out err);
            if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                SDK_Data_Region rst;
                // Like the magic-colour handle, dwpPtr_ is passed by ref. Only rst.image is later
                // handed to ReleaseData; no other member of the region is released here.
                err = sdk_image_dewarp_infer(ref dwpPtr_, ref image, out rst);
                if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS && output_path.Length > 0)
                {
                    save_image(ref rst.image, output_path);
                }
                // Runs after both success and failure of the infer call, so the result image is
                // released on both paths.
                ReleaseData(ref rst.image);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return (ComDocumentAIResult.ErrorCode)err;
        }
        /// <summary>
        /// Dewarp result pixels copied to managed memory as width * height * pixel-size bytes. Empty on
        /// any failure.
        /// </summary>
        public byte[] Dewarp(string image_path, out ComDocumentAIResult.ErrorCode err)
        {
            if (dwpPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return Array.Empty<byte>();
            }
            byte[] bgr;
            int io;
            SDK_Data_ImageData image = LoadData(image_path, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                SDK_Data_Region rst;
                err = (ComDocumentAIResult.ErrorCode)sdk_image_dewarp_infer(ref dwpPtr_, ref image, out rst);
                if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
                {
                    // The size comes from the dewarped output, not the input, so the array follows
                    // the output dimensions; for example, a 2000x1500 output at 3 bytes a pixel
                    // gives 9,000,000 bytes.
                    bgr = new byte[rst.image.width * rst.image.height * PixelSize(rst.image.format)];
                    Marshal.Copy(rst.image.data, bgr, 0, bgr.Length);
                }
                else
                {
                    bgr = Array.Empty<byte>();
                }
                ReleaseData(ref rst.image);
            }
            else
            {
                bgr = Array.Empty<byte>();
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return bgr;
        }
        /// <summary>
        /// Byte-input dewarp that saves to output_path; an empty path still runs the model, and the
        /// return code follows only the load and inference steps.
        /// </summary>
        public ComDocumentAIResult.ErrorCode Dewarp(byte[] data, string output_path)
        {
            if (dwpPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                return ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
            }
            int err;
            SDK_Data_ImageData image = LoadData(data, data.Length, out err);
            if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                SDK_Data_Region rst;
                err = sdk_image_dewarp_infer(ref dwpPtr_, ref image, out rst);
                if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS && output_path.Length > 0)
                {
                    save_image(ref rst.image, output_path);
                }
                ReleaseData(ref rst.image);
            }
            else
            { 
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return (ComDocumentAIResult.ErrorCode)err;
        }
        /// <summary>
        /// Byte-input dewarp returning pixels. bgr starts empty, so every failure path, whether in
        /// loading or in inference, returns an empty array without its own else branch.
        /// </summary>
        public byte[] Dewarp(byte[] data, out ComDocumentAIResult.ErrorCode err)
        {
            if (dwpPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return Array.Empty<byte>();
            }
            byte[] bgr= Array.Empty<byte>();
            int io;
            SDK_Data_ImageData image = LoadData(data, data.Length, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                SDK_Data_Region rst;
                err = (ComDocumentAIResult.ErrorCode)sdk_image_dewarp_infer(ref dwpPtr_, ref image, out rst);
                if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
                {
                    bgr = new byte[rst.image.width * rst.image.height * PixelSize(rst.image.format)];
                    Marshal.Copy(rst.image.data, bgr, 0, bgr.Length);
                }
                // The result image is released whether inference succeeded or not, after any copy
                // into bgr.
                ReleaseData(ref rst.image);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return bgr;
        }

        /// <summary>
        /// File-to-file grayscale done by gray_scale_tranform rather than a model inference call;
        /// the output is saved under the same success and non-empty-path rule as the other
        /// operations.
        /// </summary>
        public ComDocumentAIResult.ErrorCode Grayscale(string image_path, string output_path)
        {
            // This guard checks the magic-colour handle even though gray_scale_tranform is not
            // given it, so an object whose magic-colour model failed to load refuses grayscale
            // while Dewarp can still work.
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                return ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
            }
            int err;
            SDK_Data_ImageData image = LoadData(image_path, out err);
            if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                // Passing err as the out argument overwrites the load code, so from here the
                // method returns the conversion result.
                SDK_Data_ImageData gray = gray_scale_tranform(ref image, out err);
                if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS && output_path.Length > 0)
                {
                    save_image(ref gray, output_path);
                }
                ReleaseData(ref gray);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return (ComDocumentAIResult.ErrorCode)err;
        }
        /// <summary>
        /// Grayscale into a byte array; the copy length uses PixelSize(gray.format), so a 640x480
        /// result at one byte a pixel gives 307,200 bytes, and the array is empty on any failure.
        /// </summary>
        public byte[] Grayscale(string image_path, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return Array.Empty<byte>();
            }
            byte[] bgr = Array.Empty<byte>();
            int io;
            SDK_Data_ImageData image = LoadData(image_path, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                // io is reused for the conversion code and err is updated from it, so when loading
                // succeeded err ends as the conversion result.
                SDK_Data_ImageData gray = gray_scale_tranform(ref image, out io);
                err = (ComDocumentAIResult.ErrorCode)io;
                if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
                {
                    bgr = new byte[gray.width * gray.height * PixelSize(gray.format)];
                    Marshal.Copy(gray.data, bgr, 0, bgr.Length);
                }
                ReleaseData(ref gray);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return bgr;
        }
        /// <summary>
        /// Byte-input grayscale saved to output_path; the same magic-colour handle guard and save
        /// rule apply as in the path overload.
        /// </summary>
        public ComDocumentAIResult.ErrorCode Grayscale(byte[] data, string output_path)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                return ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
            }
            int err;
            SDK_Data_ImageData image = LoadData(data, data.Length, out err);
            if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                SDK_Data_ImageData gray = gray_scale_tranform(ref image, out err);
                if (err == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS && output_path.Length > 0)
                {
                    save_image(ref gray, output_path);
                }
                ReleaseData(ref gray);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return (ComDocumentAIResult.ErrorCode)err;
        }
        /// <summary>
        /// Byte-returning in-memory grayscale. The copy length is width * height bytes, one a pixel.
        /// </summary>
        public byte[] Grayscale(byte[] data, out ComDocumentAIResult.ErrorCode err)
        {
            if (detPtr_ == IntPtr.Zero)
            {
                Logger.Logger.Instance().Error("Invalid object, cannot use this function, please instantiate this object correctly", new Exception());
                err = ComDocumentAIResult.ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED;
                return Array.Empty<byte>();
            }
            byte[] bgr = Array.Empty<byte>();
            int io;
            SDK_Data_ImageData image = LoadData(data, data.Length, out io);
            err = (ComDocumentAIResult.ErrorCode)io;
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                // As in the path overload, the conversion code replaces the load code in err
                // before the pixel copy is attempted.
                SDK_Data_ImageData gray = gray_scale_tranform(ref image, out io);
                err = (ComDocumentAIResult.ErrorCode)io;
                if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
                {
                    bgr = new byte[gray.width * gray.height * PixelSize(gray.format)];
                    Marshal.Copy(gray.data, bgr, 0, bgr.Length);
                }
                ReleaseData(ref gray);
            }
            else
            {
                Logger.Logger.Instance().Warn("Failed to load the image, please make sure the path of the input image is correct");
            }
            ReleaseData(ref image);
            return bgr;
        }
        /// <summary>
        /// Each native create takes a NUL-terminated UTF-8 model string as byte[] and writes the
        /// new handle through the out parameter; callers cast the int return to ErrorCode.
        /// </summary>
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_image_magic_color_create(byte[] param, out IntPtr det_model);
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_image_magic_color_infer(ref IntPtr det_model, ref SDK_Data_ImageData image, out SDK_Data_ImageData result);

        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_image_dewarp_create(byte[] param, out IntPtr dwp_model);
        /// <summary>
        /// The dewarp infer call fills an SDK_Data_Region rather than a bare image; callers use
        /// only its image field.
        /// </summary>
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_image_dewarp_infer(ref IntPtr dwp_model, ref SDK_Data_ImageData image, out SDK_Data_Region result);
        /// <summary>
        /// Dewarp model handle, kept beside the inherited detPtr_ that holds the magic-colour
        /// model; zero marks it unusable.
        /// </summary>
        internal IntPtr dwpPtr_;
    }

}
