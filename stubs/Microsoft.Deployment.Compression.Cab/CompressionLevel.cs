// Stand-in for Microsoft.Deployment.Compression.CompressionLevel (how much a cabinet is compressed).
namespace Microsoft.Deployment.Compression
{
	public enum CompressionLevel
	{
		/// <summary>Files are stored as they are.</summary>
		None = 0
	}
}
