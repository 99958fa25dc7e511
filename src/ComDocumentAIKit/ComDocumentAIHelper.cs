/*
 * Provides the static entry points that must run before any model object is usable: loading the
 * native libraries, registering a license, and then creating the OCR, detection, image-process and
 * table-recognition wrappers. One static flag records whether the latest license call succeeded.
 * Each factory reads that flag and, when it is false, logs a warning and returns an object built
 * with the wrapper's parameterless constructor. Model information and the SDK version are read
 * into fixed-size StringBuilder buffers that the native library fills. Logging goes through the
 * shared Logger, which stays silent unless EnableDebug(true) was called.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ComDocumentAIKit
{
    public class ComDocumentAIHelper
    {
        /// <summary>
        /// Shared across the process; each AddLicense or AddLicensePath call overwrites it, so a
        /// failed later call makes the factories return empty wrappers again even after an earlier
        /// success.
        /// </summary>
        private static bool license_state = false;

        [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Auto)]
        public static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPTStr)] string lpFileName);

        [DllImport("DocumentAI.dll", EntryPoint = "sdk_add_license")]
        private static extern int sdk_add_license(byte[] license);
        [DllImport("DocumentAI.dll", EntryPoint = "sdk_add_license_file")]
        private static extern int sdk_add_license_file(byte[] license_path);
        [DllImport("DocumentAI.dll", EntryPoint = "sdk_model_info")]
        private static extern int sdk_get_model_info(byte[] model_path, StringBuilder info);
        [DllImport("DocumentAI.dll", EntryPoint = "sdk_version")]
        private static extern int sdk_get_version(StringBuilder version);
        [DllImport("DocumentAI.dll", EntryPoint = "sdk_release")]
        private static extern int sdk_release();

        private ComDocumentAIHelper()
        {

        }

        /// <summary>
        /// Tries the argument first as license content and, if that is rejected, as a license file
        /// path; in that case the second call's outcome decides license_state.
        /// </summary>
        private ComDocumentAIHelper(string license):base()
        {
            if (AddLicense(license) != ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                AddLicensePath(license);
            }
        }

        /// <summary>
        /// Passes the license text to native code as UTF-8 and records success in license_state;
        /// the raw native status is returned cast to ErrorCode.
        /// </summary>
        public static ComDocumentAIResult.ErrorCode AddLicense(string license)
        {
            int res = sdk_add_license(Encoding.UTF8.GetBytes(license));
            if (res == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                Logger.Logger.Instance().Info("Add license successfully");
                license_state = true;
            }
            else
            {
                Logger.Logger.Instance().Warn("The license you provided is invalid! please provide the correct license.");
                license_state = false;
            }
            return (ComDocumentAIResult.ErrorCode)res;
        }
        /// <summary>
        /// Same as AddLicense, except native code reads the license from the given file path.
        /// </summary>
        public static ComDocumentAIResult.ErrorCode AddLicensePath(string license_path)
        {
            int res = sdk_add_license_file(Encoding.UTF8.GetBytes(license_path));
            if (res == (int)ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                Logger.Logger.Instance().Info("Add license successfully");
                license_state = true;
            }
            else
            {
                Logger.Logger.Instance().Warn("The license you provided is invalid! please check whether the file path is correct or whether the file is valid.");
                license_state = false;
            }
            return (ComDocumentAIResult.ErrorCode)res;
        }
        /// <summary>
        /// Loads four native libraries from one folder in a fixed order and returns false at the
        /// first file that is missing or that LoadLibrary cannot load; libraries loaded before that
        /// point stay loaded. Any exception, such as an invalid path passed to Path.Combine, also
        /// yields false.
        /// </summary>
        public static bool LoadNativeLibrary(String LibFolderPath)
        {
            try
            {
                String NativeLibFullPath = Path.Combine(LibFolderPath, "paddle2onnx.dll");
                if (!File.Exists(NativeLibFullPath) || LoadLibrary(NativeLibFullPath) == IntPtr.Zero)
                {
                    return false;
                }

                NativeLibFullPath = Path.Combine(LibFolderPath, "onnxruntime.dll");
                if (!File.Exists(NativeLibFullPath) || LoadLibrary(NativeLibFullPath) == IntPtr.Zero)
                {
                    return false;
                }

                NativeLibFullPath = Path.Combine(LibFolderPath, "opencv_world420.dll");
                if (!File.Exists(NativeLibFullPath) || LoadLibrary(NativeLibFullPath) == IntPtr.Zero)
                {
                    return false;
                }

                // Once DocumentAI.dll is loaded from this folder, the DllImport declarations
                // naming DocumentAI.dll can resolve to the module already in the process.
                NativeLibFullPath = Path.Combine(LibFolderPath, "DocumentAI.dll");
                if (!File.Exists(NativeLibFullPath) || LoadLibrary(NativeLibFullPath) == IntPtr.Zero)
                {
                    return false;
                }
            }
            catch (System.Exception)
            {
                return false;
            }

            return true;
        }

        public static void EnableDebug(bool enable)
        {
            // The logger is switched on before its info line and switched off after it, so the
            // on/off message is printed in both cases.
            if (enable)
            {
                Logger.Logger.Instance().Debug();
                Logger.Logger.Instance().Info("DocumentAI Logger turned on...");
            }
            else
            {
                Logger.Logger.Instance().Info("DocumentAI Logger turned off...");
                Logger.Logger.Instance().Off();
            }
        }

        /// <summary>
        /// All four factories follow one pattern: with a valid license, the model path goes to the
        /// wrapper's full constructor; without one, the parameterless constructor is used and a
        /// warning is logged.
        /// </summary>
        public static ComDocumentAIOCR GetDocumentAIOCR(string model_path, ComDocumentAIOCR.Language language)
        {
            if (license_state)
            {
                return new ComDocumentAIOCR(model_path, language);
            }
            Logger.Logger.Instance().Warn("The license has not been initialized successfully, you will get an invalid object, please add the correct license first");
            return new ComDocumentAIOCR();
        }
        public static ComDocumentAIDetection GetDocumentAIDetection(string model_path)
        {
            if (license_state)
            {
                return new ComDocumentAIDetection(model_path);
            }
            Logger.Logger.Instance().Warn("The license has not been initialized successfully, you will get an invalid object, please add the correct license first");
            return new ComDocumentAIDetection();
        }
        public static ComDocumentAIImageProcess GetDocumentAIImageProcess(string model_path)
        {
            if (license_state)
            {
                return new ComDocumentAIImageProcess(model_path);
            }
            Logger.Logger.Instance().Warn("The license has not been initialized successfully, you will get an invalid object, please add the correct license first");
            return new ComDocumentAIImageProcess();
        }

        /// <summary>
        /// language defaults to UNKNOWN and is forwarded only when the license is valid.
        /// </summary>
        public static ComDocumentAITableRec GetDocumentAITableRec(string model_path, bool enable_table_detection, bool enable_ocr_rec, ComDocumentAIOCR.Language language= ComDocumentAIOCR.Language.UNKNOWN)
        {
            if (license_state)
            {
                return new ComDocumentAITableRec(model_path, enable_table_detection, enable_ocr_rec, language);
            }
            Logger.Logger.Instance().Warn("The license has not been initialized successfully, you will get an invalid object, please add the correct license first");
            return new ComDocumentAITableRec();
        }

        // get the model's information in DocumentAI dir for your model
        public static string GetModelInfo(string model_path, out ComDocumentAIResult.ErrorCode err)
        {
            string result = "";
            // Native code writes the description into this 4096-character buffer; result stays
            // empty when the status is not e_SUCCESS, and the info log runs in both cases.
            StringBuilder info = new StringBuilder(1024*4);
            err = (ComDocumentAIResult.ErrorCode)sdk_get_model_info(Encoding.UTF8.GetBytes(model_path + "\0"), info);
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                result = info.ToString();
            }else
            {
                Logger.Logger.Instance().Warn("The model you provided is wrong, the model information cannot be extracted, please make sure the model you provided is correct");
            }
            Logger.Logger.Instance().Info("model info: "+ result);
            return result;
        }
        // get DocumentAI version
        public static string GetVersion(out ComDocumentAIResult.ErrorCode err)
        {
            string result = "";
            // Holds the native version text in 30 characters; on success a native reply X becomes
            // X.1, otherwise an empty string is returned.
            StringBuilder info = new StringBuilder(30);
            err = (ComDocumentAIResult.ErrorCode)sdk_get_version(info);
            if (err == ComDocumentAIResult.ErrorCode.e_SUCCESS)
            {
                result = info.ToString();
                result = result+".1";//.1 stands for the c# sdk version
            }
            Logger.Logger.Instance().Info("sdk version: " + result);
            return result;
        }

        /// <summary>
        /// Returns the sdk_release status cast to ErrorCode; license_state is left unchanged.
        /// </summary>
        public static ComDocumentAIResult.ErrorCode Release()
        {
            return (ComDocumentAIResult.ErrorCode)sdk_release();
        }
    }
}
