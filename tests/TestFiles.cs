using System;
using System.IO;
using Xunit;

// The stand-in engine keeps one registry of handles, and EnableDebug is process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComDocumentAIKit.Tests
{
    /// <summary>
    /// The stand-in model and the test images beside the test assembly.
    /// </summary>
    internal static class TestFiles
    {
        internal static readonly string Model = Path.Combine(AppContext.BaseDirectory, "documentai.model");

        internal static string Image(string name)
        {
            return Path.Combine(AppContext.BaseDirectory, "data", name);
        }

        /// <summary>A model whose functions: line names only the given functions.</summary>
        internal static string ModelServing(string functions)
        {
            string path = Path.Combine(Path.GetTempPath(), "documentai-" + Guid.NewGuid() + ".model");
            File.WriteAllText(path, "name: test model\nfunctions: " + functions + "\n");
            return path;
        }

        /// <summary>Takes an array from a result that is then dropped, and checks that collecting the result leaves the array as it was.</summary>
        internal static void AssertKeptAfterCollection<T>(Func<T[]> take)
        {
            T[] kept = take();
            T[] copy = (T[])kept.Clone();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(copy, kept);
        }

        internal static readonly string Missing = Path.Combine(AppContext.BaseDirectory, "data", "missing.png");
    }
}
