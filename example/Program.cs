using System;
using ComDocumentAIKit;

// The one short example: loads the engine, adds the licence it is given, asks for the version and
// the model's information, then reads the text of an image.
// Usage: dotnet run --project example -- <licence> <model> <image>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("usage: Example <licence> <model> <image>");
            return 2;
        }
        Console.WriteLine("LoadNativeLibrary: " + ComDocumentAIHelper.LoadNativeLibrary(AppContext.BaseDirectory));
        Console.WriteLine("AddLicense: " + ComDocumentAIHelper.AddLicense(args[0]));
        ComDocumentAIResult.ErrorCode err;
        string version = ComDocumentAIHelper.GetVersion(out err);
        Console.WriteLine("GetVersion: " + version + " (" + err + ")");
        string info = ComDocumentAIHelper.GetModelInfo(args[1], out err);
        Console.WriteLine("GetModelInfo (" + err + "):\n" + info);
        ComDocumentAIOCR ocr = ComDocumentAIHelper.GetDocumentAIOCR(args[1], ComDocumentAIOCR.Language.ENGLISH);
        var results = ocr.Predict(args[2], out err);
        Console.WriteLine("Predict: " + err + ", " + results.Count + " results");
        foreach (var result in results)
        {
            Console.Write(result);
        }
        ocr.Release();
        return 0;
    }
}
