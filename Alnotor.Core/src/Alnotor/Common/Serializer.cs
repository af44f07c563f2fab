using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Alnotor.Common
{
	/// <summary>Writes objects to XML files and reads them back, the root element naming the object's type.</summary>
	public static class Serializer
	{
		public static void Serialize(object obj, string fileName)
		{
			var serializer = new System.Xml.Serialization.XmlSerializer(obj.GetType(), new System.Xml.Serialization.XmlRootAttribute(obj.GetType().FullName));
			using (var stream = File.Create(fileName))
				serializer.Serialize(stream, obj);
		}

		public static object Deserialize(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			Type type = FindType(doc.DocumentElement.Name);
			var serializer = new System.Xml.Serialization.XmlSerializer(type, new System.Xml.Serialization.XmlRootAttribute(doc.DocumentElement.Name));
			using (var reader = new XmlNodeReader(doc.DocumentElement))
				return serializer.Deserialize(reader);
		}

		public static object DeserializeFile(string fileName)
		{
			return Deserialize(File.ReadAllText(fileName, Encoding.UTF8));
		}

		static Type FindType(string name)
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				var type = assembly.GetType(name, false);
				if (type != null)
					return type;
			}
			throw new TypeLoadException(string.Format("Тип '{0}' не найден.", name));
		}
	}
}
