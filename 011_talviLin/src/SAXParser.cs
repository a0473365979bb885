using System;
using System.Xml;

namespace talviLin
{
	/// <summary>
	///     This class wraps an XmlTextReader and provides
	///     a simple SAX-style interface to use for
	///     XML parsing. This is the main class responsible
	///     for parsing the xml and calling the appropriate handler
	///     methods that (will be implemented by the inheriting class)
	///     to assist with the main logic.
	/// </summary>
	public abstract class SAXParser
	{
		#region Abstract Methods

		public abstract void StartDocument();

		public abstract void EndDocument();

		public abstract void StartElement(string namespaceURI, string sName,
			string qName, System.Collections.Hashtable attrs);

		public abstract void EndElement(string namespaceURI, string sName,
			string qName);

		public abstract void Characters(string buf, int offset, int len);

		#endregion

		public virtual void Parse(string url)
		{
			// Create the sax parser
			XmlTextReader reader = null;
			try
			{
				reader = new XmlTextReader(url);
				// Setting the resolver to null keeps the reader from fetching external DTDs or
				// entities while scanning a schema.
				reader.XmlResolver = null;

				string qName;
				string namespaceURI;
				bool isEmptyElement;
				System.Collections.Hashtable attrsTable;

				// Read never returns a Document node, so the start of the document is raised here.
				StartDocument();
				// Only XmlException is caught, so a malformed file prints its message and ends the
				// parse early, keeping whatever handlers already saw.
				while (reader.Read())
				{
					switch (reader.NodeType)
					{
						case XmlNodeType.Document:
							{
								StartDocument();
								break;
							}
						case XmlNodeType.Element:
							{
								namespaceURI = reader.NamespaceURI;
								qName = reader.Name;
								// IsEmptyElement must be read before MoveToAttribute moves the
								// reader onto an attribute node.
								isEmptyElement = reader.IsEmptyElement;
								attrsTable = new System.Collections.Hashtable();
								if (reader.HasAttributes)
								{
									for (int i=0;i<reader.AttributeCount;++i)
									{
										reader.MoveToAttribute(i);
										// Hashtable.Add throws on a duplicate key, but a
										// well-formed element never repeats an attribute name.
										attrsTable.Add(reader.Name,reader.Value);
									}
								}
								
								// The qualified name with its prefix is passed as both sName and
								// qName.
								StartElement(namespaceURI, qName, qName, attrsTable); 
								// An empty element such as <xs:import/> yields no EndElement node,
								// so the end is raised here to keep start and end calls paired.
								if (isEmptyElement)
								{
									EndElement(namespaceURI, qName, qName); 
								}
								break;
							}
						case XmlNodeType.EndElement:
							{
								EndElement(reader.NamespaceURI, reader.Name, reader.Name); 
								break;
							}
						case XmlNodeType.Text:
							{
								Characters(reader.Value, 0, reader.Value.Length); 
								break;
							}
						case XmlNodeType.Attribute:
							{
								break;
							}
					}
				}
				EndDocument();
			}
			catch (XmlException ex)
			{
				Console.WriteLine(ex.Message);
			}
			finally
			{
				if (reader != null)
				{
					reader.Close();
				}
			}
		}
	}
}
