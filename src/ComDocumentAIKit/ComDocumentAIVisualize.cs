/*
 * Declares an empty visualization class with only a public parameterless constructor.
 */
using static ComDocumentAIKit.ComDocumentAIResult;

namespace ComDocumentAIKit
{
    /// <summary>
    /// Visual image
    /// </summary>
    public class ComDocumentAIVisualize
	{
		public ComDocumentAIVisualize() { }
    }
}
