using System.IO;
using System.Text;
using Alnotor.DataCollection.DataAccess;

namespace Alnotor.Common
{
	/// <summary>
	/// Writes objects to XML files and reads them back, in the platform's XML
	/// (Alnotor.DataCollection.Xml.XmlSerializer); short type names are looked for in the
	/// warehouse model first, as the synchronizers do.
	/// </summary>
	public static class Serializer
	{
		static Serializer()
		{
			foreach (string ns in new[] { "Alnotor.Warehouse", "Alnotor.DataCollection", "Alnotor.Infrastructure" })
			{
				if (!SerializationContext.TryOutNamespaces.Contains(ns))
					SerializationContext.TryOutNamespaces.Add(ns);
			}
		}

		public static void Serialize(object obj, string fileName)
		{
			File.WriteAllText(fileName, new Alnotor.DataCollection.Xml.XmlSerializer().Serialize(obj), new UTF8Encoding(false));
		}

		public static object Deserialize(string xml)
		{
			return new Alnotor.DataCollection.Xml.XmlSerializer().Deserialize(xml);
		}

		public static object DeserializeFile(string fileName)
		{
			return Deserialize(File.ReadAllText(fileName, Encoding.UTF8));
		}
	}
}
