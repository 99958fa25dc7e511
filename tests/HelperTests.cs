/*
 * Exercises the static ComDocumentAIHelper calls: licence checks, loading the native library, the
 * debug log switch, model information, the version text and the global release. The first test
 * also shows that the factory methods return objects that refuse every call, giving empty results
 * with e_MODEL_FUNCTION_UNSUPPORTED. It uses the same model that serves the constructors in the
 * other test classes. The debug test changes process-wide state and restores it whatever happens.
 */
using System;
using System.IO;
using Xunit;
using static ComDocumentAIKit.ComDocumentAIResult;

namespace ComDocumentAIKit.Tests
{
    public class HelperTests
    {
        [Fact]
        public void LicenceIsRefusedAndTheFactoriesHandOutInvalidObjects()
        {
            Assert.Equal(ErrorCode.e_LICENSE_INVALID, ComDocumentAIHelper.AddLicense("any licence"));
            Assert.Equal(ErrorCode.e_FILE_NOT_FOUND, ComDocumentAIHelper.AddLicensePath(TestFiles.Missing));
            // The model file exists but is no licence, so the code is e_LICENSE_INVALID and not
            // the missing path's e_FILE_NOT_FOUND.
            Assert.Equal(ErrorCode.e_LICENSE_INVALID, ComDocumentAIHelper.AddLicensePath(TestFiles.Model));

            ErrorCode err;
            string image = TestFiles.Image("invoice.png");
            Assert.Empty(ComDocumentAIHelper.GetDocumentAIOCR(TestFiles.Model, ComDocumentAIOCR.Language.ENGLISH).Predict(image, out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
            Assert.Empty(ComDocumentAIHelper.GetDocumentAIDetection(TestFiles.Model).LayoutAnalysis(image, out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
            Assert.Empty(ComDocumentAIHelper.GetDocumentAIImageProcess(TestFiles.Model).MagicColor(image, out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
            Assert.Empty(ComDocumentAIHelper.GetDocumentAITableRec(TestFiles.Model, true, true).Predict(image, true, true, ComDocumentAITableRec.TableType.UNKNOWN, out err));
            Assert.Equal(ErrorCode.e_MODEL_FUNCTION_UNSUPPORTED, err);
        }

        [Fact]
        public void LoadNativeLibraryNeedsAllFourFiles()
        {
            Assert.True(ComDocumentAIHelper.LoadNativeLibrary(AppContext.BaseDirectory));

            // Only three of the files go into a fresh folder, so LoadNativeLibrary must return
            // false there, while the build output folder holding all four gives true.
            string folder = Directory.CreateTempSubdirectory().FullName;
            foreach (string name in new[] { "paddle2onnx.dll", "onnxruntime.dll", "DocumentAI.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));
            }
            Assert.False(ComDocumentAIHelper.LoadNativeLibrary(folder));
        }

        [Fact]
        public void EnableDebugTurnsTheLogOnAndOff()
        {
            // Console.Out and the debug switch are process-wide, so both are restored in finally;
            // a failed assertion would otherwise leave later tests logging into a dead writer.
            TextWriter console = Console.Out;
            try
            {
                var on = new StringWriter();
                Console.SetOut(on);
                ComDocumentAIHelper.EnableDebug(true);
                ComDocumentAIHelper.GetVersion(out _);
                ComDocumentAIHelper.AddLicense("any licence");
                // The log is written to Console.Out, which is why swapping in a StringWriter
                // captures it.
                Assert.Contains("[info] - sdk version: ", on.ToString());
                Assert.Contains("[warn] - The license you provided is invalid", on.ToString());

                ComDocumentAIHelper.EnableDebug(false);
                // The new writer is set only after debug is off, so anything logged while
                // switching is not counted.
                var off = new StringWriter();
                Console.SetOut(off);
                ComDocumentAIHelper.GetVersion(out _);
                ComDocumentAIHelper.AddLicense("any licence");
                Assert.Equal("", off.ToString());
            }
            finally
            {
                ComDocumentAIHelper.EnableDebug(false);
                Console.SetOut(console);
            }
        }

        [Fact]
        public void GetModelInfoGivesTheModelsText()
        {
            // The model information is the model file's whole text, compared character for
            // character.
            Assert.Equal(File.ReadAllText(TestFiles.Model), ComDocumentAIHelper.GetModelInfo(TestFiles.Model, out ErrorCode err));
            Assert.Equal(ErrorCode.e_SUCCESS, err);

            // A missing model gives an empty string, not null, together with e_FILE_NOT_FOUND.
            Assert.Equal("", ComDocumentAIHelper.GetModelInfo(TestFiles.Missing, out err));
            Assert.Equal(ErrorCode.e_FILE_NOT_FOUND, err);
        }

        [Fact]
        public void GetVersionAddsTheLibrarysVersion()
        {
            Assert.Matches(@"^\d+\.\d+\.\d+\.1$", ComDocumentAIHelper.GetVersion(out ErrorCode err));
            Assert.Equal(ErrorCode.e_SUCCESS, err);
        }

        [Fact]
        public void ReleaseSucceeds()
        {
            Assert.Equal(ErrorCode.e_SUCCESS, ComDocumentAIHelper.Release());
        }
    }
}
