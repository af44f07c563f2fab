using System.IO;
using System.Text;

namespace Alnotor.Common
{
	/// <summary>Writes objects to XML files and reads them back, in the platform's XML (Alnotor.DataCollection.Xml.XmlSerializer).</summary>
	public static class Serializer
	{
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
