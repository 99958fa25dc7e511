/*
 * Wraps the native DocumentAI library's shared calls for the model classes: loading an image from
 * a file path or a memory buffer, saving it, turning it to gray, releasing it, releasing an object
 * handle, and reading a native UTF-8 string. Each wrapper passes the native integer code back,
 * either as its return value or through err. Paths cross as UTF-8 bytes with a terminating zero
 * added. Images come back as SDK_Data_ImageData values, and ReleaseData is the wrapper that hands
 * such an image back to the library.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using ComDocumentAIKit.NativeSDK;

namespace ComDocumentAIKit
{
    /// <summary>
    /// Base of every model class: the native handles, the last creation code, and the engine's
    /// common calls for images, handles and strings.
    /// </summary>
    public class ComDocumentAI
    {
        internal IntPtr detPtr_;
        internal IntPtr inst_;
        internal ComDocumentAIResult.ErrorCode err_;

        internal ComDocumentAI()
        {
        }

        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_data_load_file(byte[] path, out SDK_Data_ImageData image);
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_data_load_memory(byte[] data, int length, out SDK_Data_ImageData image);
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_data_release(ref SDK_Data_ImageData image);
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_data_save(ref SDK_Data_ImageData image, byte[] path);
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_image_gray_scale(ref SDK_Data_ImageData image, out SDK_Data_ImageData result);
        [DllImport("DocumentAI.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sdk_object_release(ref IntPtr handle);

        internal static SDK_Data_ImageData LoadData(string path, out int err)
        {
            // The native side reads a zero-terminated byte string, so "\0" is appended before
            // encoding; "a.png" goes over as 6 bytes, the last one zero.
            err = sdk_data_load_file(Encoding.UTF8.GetBytes(path + "\0"), out SDK_Data_ImageData image);
            return image;
        }

        internal static SDK_Data_ImageData LoadData(byte[] data, int length, out int err)
        {
            // The length is passed on its own, so the native call may be given fewer bytes than
            // the array holds.
            err = sdk_data_load_memory(data, length, out SDK_Data_ImageData image);
            return image;
        }

        internal static int ReleaseData(ref SDK_Data_ImageData image)
        {
            return sdk_data_release(ref image);
        }

        internal static int ReleaseObject(ref IntPtr handle)
        {
            return sdk_object_release(ref handle);
        }

        internal static int save_image(ref SDK_Data_ImageData image, string path)
        {
            // The path is zero-terminated the same way as in LoadData, so the native side can find
            // its end.
            return sdk_data_save(ref image, Encoding.UTF8.GetBytes(path + "\0"));
        }

        internal static SDK_Data_ImageData gray_scale_tranform(ref SDK_Data_ImageData image, out int err)
        {
            // The input goes by ref and the gray result comes back in a separate struct, so the
            // caller then holds two images.
            err = sdk_image_gray_scale(ref image, out SDK_Data_ImageData gray);
            return gray;
        }

        /// <summary>
        /// The bytes of one pixel in the given format.
        /// </summary>
        internal static int PixelSize(SDK_Data_PixelFormat format)
        {
            // Example: a 640x200 BGR image takes 640*200*3 = 384000 bytes. Every format other than
            // e_Gray and e_BGRA counts as three bytes.
            switch (format)
            {
                case SDK_Data_PixelFormat.e_Gray: return 1;
                case SDK_Data_PixelFormat.e_BGRA: return 4;
                default: return 3;
            }
        }

        internal static string ConvertIntPtrUTF8ToString(IntPtr ptr)
        {
            // A null pointer gives an empty string rather than an exception.
            if (ptr == IntPtr.Zero)
            {
                return "";
            }
            int length = 0;
            // The native string carries no length, so this scans to the first zero byte; for "abc"
            // the length is 3 and the terminator is left out of the copy.
            while (Marshal.ReadByte(ptr, length) != 0)
            {
                length++;
            }
            byte[] bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            // The length counts bytes, not characters, so a two-byte character such as é adds 2,
            // and decoding the whole run at once keeps it whole.
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
