using System.IO;
using Alnotor.Warehouse;

namespace Alnotor.Compact.Core
{
	/// <summary>
	/// Debug run of the client: the document named by the "debugDocument" setting (a document
	/// saved as XML) gives the user who logs in without the login screen.
	/// </summary>
	public class Debugger
	{
		private readonly string documentPath;

		public Debugger(string documentPath)
		{
			this.documentPath = documentPath;
		}

		/// <summary>
		/// The loaded debug document, or null when there is none.
		/// </summary>
		public Document DebugDocument { get; private set; }

		public void LoadDebugDocument()
		{
			DebugDocument = null;
			if (string.IsNullOrEmpty(documentPath) || !File.Exists(documentPath))
				return;
			DebugDocument = new Alnotor.DataCollection.Xml.XmlSerializer().Deserialize(File.ReadAllText(documentPath)) as Document;
		}
	}
}
