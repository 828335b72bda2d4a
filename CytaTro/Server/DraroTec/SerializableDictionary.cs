/*
 * Lets a Dictionary round-trip through XmlSerializer by implementing IXmlSerializable by hand.
 * WriteXml writes one item element per pair, with nested key and value elements, each produced by
 * a per-type XmlSerializer. ReadXml walks the same layout, skipping non-element nodes between
 * items, and adds each pair. The framework writes the outer element around WriteXml, but ReadXml
 * itself must consume the outer element on reading.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace CytaTro.Server.DraroTec
{
	/// <summary>
	/// A dictionary that XmlSerializer can write and read: each pair is an &lt;item&gt; holding a
	/// &lt;key&gt; and a &lt;value&gt; element, each serialised as its own type.
	/// </summary>
	[XmlRoot("dictionary")]
	public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
	{
		public SerializableDictionary()
		{
		}

		public SerializableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
		{
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			var keySerializer = new XmlSerializer(typeof(TKey));
			var valueSerializer = new XmlSerializer(typeof(TValue));

			// An empty outer element has no end tag, so after stepping past it the method must
			// return before the final ReadEndElement.
			var isEmpty = reader.IsEmptyElement;
			reader.Read();
			if (isEmpty)
			{
				return;
			}

			reader.MoveToContent();
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				if (reader.NodeType != XmlNodeType.Element)
				{
					// Whitespace between items.
					reader.Read();
					continue;
				}

				reader.ReadStartElement("item");
				reader.MoveToContent();
				reader.ReadStartElement("key");
				reader.MoveToContent();
				// The key serializer consumes the key's own root element inside key, for example a
				// string element.
				var key = (TKey)keySerializer.Deserialize(reader);
				reader.MoveToContent();
				reader.ReadEndElement();
				reader.MoveToContent();
				reader.ReadStartElement("value");
				reader.MoveToContent();
				var value = (TValue)valueSerializer.Deserialize(reader);
				reader.MoveToContent();
				reader.ReadEndElement();
				reader.MoveToContent();
				reader.ReadEndElement();
				reader.MoveToContent();

				// Add throws on a duplicate key, so XML with the same key twice fails partway
				// through and keeps the pairs read so far.
				Add(key, value);
			}
			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			var keySerializer = new XmlSerializer(typeof(TKey));
			var valueSerializer = new XmlSerializer(typeof(TValue));
			// The empty prefix and namespace stop each per-type serializer from adding namespace
			// declarations to every key and value.
			var namespaces = new XmlSerializerNamespaces();
			namespaces.Add(string.Empty, string.Empty);

			foreach (var pair in this)
			{
				writer.WriteStartElement("item");
				writer.WriteStartElement("key");
				keySerializer.Serialize(writer, pair.Key, namespaces);
				writer.WriteEndElement();
				writer.WriteStartElement("value");
				valueSerializer.Serialize(writer, pair.Value, namespaces);
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}
	}
}
