namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Documents of the client session and the descriptions (types) they are made by.
	/// </summary>
	public static class DocumentStorage
	{
		/// <summary>
		/// The document types the current user works with.
		/// </summary>
		public static DocumentTypeCollection Descriptions { get; private set; }

		public static void UpdateDescriptions(DocumentTypeCollection descriptions)
		{
			Descriptions = descriptions ?? new DocumentTypeCollection();
		}
	}
}
