/*
 * Parses a schema file in its constructor and records the schemaLocation of every element whose
 * name ends in "import", "include" or "redefine", one list per kind, so the getters are read only
 * after construction. Names of open elements are pushed on start and popped on end; the base
 * parser raises both calls for an empty element, keeping the stack balanced. An XmlException stops
 * the parse and leaves whatever was already collected.
 */
using System;
using System.Collections.Generic;

namespace talviLin
{
	class SchemaFinder : talviLin.SAXParser
	{
		Stack<string> elements = new Stack<string>();

		List<string> importList = new List<string>();

		List<string> includeList = new List<string>();

		List<string> redefineList = new List<string>();

		public SchemaFinder(string FileName)
		{
			this.Parse(FileName);
		}

		/// <summary>
		/// Merges the three lists through dictionary keys, so a location named by both an import
		/// and an include, such as "a.xsd", is returned once.
		/// </summary>
		public System.Collections.Generic.IList<string> GetChildSchemas()
		{
			Dictionary<string, string> uniqueList = new Dictionary<string, string>();
			foreach (string schemaUrl in importList)
			{
				uniqueList[schemaUrl] = schemaUrl;
			}
			foreach (string schemaUrl in includeList)
			{
				uniqueList[schemaUrl] = schemaUrl;
			}
			foreach (string schemaUrl in redefineList)
			{
				uniqueList[schemaUrl] = schemaUrl;
			}
			List<string> childSchemas = new List<string>();
			childSchemas.AddRange(uniqueList.Keys);
			return childSchemas;
		}

		/// <summary>
		/// Returns the live list, not a copy.
		/// </summary>
		public System.Collections.Generic.IList<string> GetImportedSchemas()
		{
			return importList;
		}

		public System.Collections.Generic.IList<string> GetIncludedSchemas()
		{
			return includeList;
		}

		public System.Collections.Generic.IList<string> GetRedefinedSchemas()
		{
			return redefineList;
		}

		public override void StartDocument()
		{
		}

		public override void EndDocument()
		{
		}

		public override void StartElement(string namespaceURI, string sName, string qName, System.Collections.Hashtable attrs)
		{
			elements.Push(sName);
			if (qName.EndsWith("import"))
			{
				// Hashtable yields null for a missing key, so an element without schemaLocation,
				// or with an empty one, adds nothing.
				string schemaLocation = (string)attrs["schemaLocation"];
				if (schemaLocation != null && schemaLocation.Length > 0)
				{
					importList.Add(schemaLocation);
				}
			}
			else if (qName.EndsWith("include"))
			{
				string schemaLocation = (string)attrs["schemaLocation"];
				if (schemaLocation != null && schemaLocation.Length > 0)
				{
					includeList.Add(schemaLocation);
				}
			}
			else if (qName.EndsWith("redefine"))
			{
				string schemaLocation = (string)attrs["schemaLocation"];
				if (schemaLocation != null && schemaLocation.Length > 0)
				{
					redefineList.Add(schemaLocation);
				}
			}
		}

		public override void EndElement(string namespaceURI, string sName, string qName)
		{
			elements.Pop();
		}

		public override void Characters(string buf, int offset, int len)
		{
		}

		public override void Parse(string url)
		{
			// Clears the stack so a repeated parse starts without names left open by an aborted
			// one.
			elements.Clear();
			base.Parse(url);
		}
	}
}
