/*
 * Keeps four lookup tables that map keys from the source data (property key strings, colors,
 * content/floor pairs and file element numbers) to 64-bit ids on the Revit side, and stores them
 * in one XML file. Load reads the file and hands each <Category> element to a loader chosen by its
 * ID attribute; each loader fills its table through the same Add methods that callers use. Save
 * writes all four tables back out under fixed category names. Callers check entries with the
 * Contains methods and read them with the Get methods, which return 0 when the key is absent.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using DotCAD.Math;

using RebroLinkForRevit.Documents;

namespace RebroLinkBimRv
{
	public class RvtExportDictionary
	{
		/// <summary>
		/// Each table keeps one id per key, because every Add call and every loaded entry assigns
		/// through the indexer and so replaces any earlier value for that key.
		/// </summary>
		private Dictionary<String, UInt64>
			parameterIdsOfPropertyKey;
		private Dictionary<UInt32, UInt64>
			materialIdsOfColor;
		/// <summary>
		/// Tuple compares by value, so a new Tuple built from the same content id and floor id
		/// finds the stored entry.
		/// </summary>
		private Dictionary<Tuple<Int32, Int32>, UInt64>
			levelIdsOfFloorID;
		private Dictionary<Int32, UInt64>
			elementIdsOfFileElemID;
		/// <summary>
		/// Only a Load call that completes sets this to true, and only Clear resets it. Save and
		/// the Add methods leave it unchanged.
		/// </summary>
		private Boolean
			isPauseLoaded;

		public RvtExportDictionary()
		{
			parameterIdsOfPropertyKey = new Dictionary<String, UInt64>();
			materialIdsOfColor = new Dictionary<UInt32, UInt64>();
			levelIdsOfFloorID = new Dictionary<Tuple<Int32, Int32>, UInt64>();
			elementIdsOfFileElemID = new Dictionary<Int32, UInt64>();
		}
		public Boolean IsPauseLoaded { get { return isPauseLoaded; } }

		//==============================
		// データの初期化
		//==============================
		public void Clear()
		{
			parameterIdsOfPropertyKey.Clear();
			materialIdsOfColor.Clear();
			levelIdsOfFloorID.Clear();
			elementIdsOfFileElemID.Clear();
			// Clearing the flag means a later IsPauseLoaded check reports false until another Load
			// call succeeds.
			isPauseLoaded = false;
		}

		//==============================
		// XmlファイルからXmlDocumentへデータの読込
		//==============================
		public Boolean Load(String fileName)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, the parser does not fetch external DTDs or entities that the file
			// refers to.
			doc.XmlResolver = null;
			try
			{
				// Load does not clear the tables first, so the file's entries are merged into what
				// is already held, and loaded values win when a key repeats.
				doc.Load(fileName);
				XmlElement xmlRootElement = doc.DocumentElement;
				//---------------------
				// <root>～</root>が取得できない場合。
				//---------------------
				if (xmlRootElement == null)
				{
					// An empty table is not an error here, but a document without a root element
					// returns false and leaves the flag unset.
					return false;
				}
				//---------------------
				// <Category>の属性IDと対になる子要素を取得を試みる。
				//---------------------
				foreach (Object obj in xmlRootElement.ChildNodes)
				{
					// Child nodes can also be whitespace, comments or other non-element nodes, and
					// those are skipped.
					XmlElement xmlCategoryElement = obj as XmlElement;
					if (xmlCategoryElement == null)
					{
						continue;
					}
					// Categories with any other ID, or with no ID at all, are ignored without
					// causing a failure.
					String id = xmlCategoryElement.GetAttribute("ID");
					if (id == "Parameters")
					{
						Load_Parameters(xmlCategoryElement);
					}
					else if (id == "Materials")
					{
						Load_Materials(xmlCategoryElement);
					}
					else if (id == "Levels")
					{
						Load_Levels(xmlCategoryElement);
					}
					else if (id == "Elements")
					{
						Load_Elements(xmlCategoryElement);
					}
				}
				// This line is reached only when parsing and all four loaders finish without
				// throwing.
				isPauseLoaded = true;
			}
			catch (Exception)
			{
				// When an exception occurs partway through, entries added before the failure
				// remain in the tables and the flag keeps its earlier value.
				return false;
			}
			return true;
		}
		private void Load_Parameters(XmlElement xmlCategoryElement)
		{
			foreach (Object obj in xmlCategoryElement.ChildNodes)
			{
				XmlElement xmlElement = obj as XmlElement;
				if (xmlElement == null)
				{
					continue;
				}
				//------------------------------
				// <Parameter>の時
				//------------------------------
				if (xmlElement.Name == "Parameter")
				{
					// A Parameter element whose PropertyKey is missing or empty is skipped. The id
					// is taken from the element's text content.
					String propertyKey = xmlElement.GetAttribute("PropertyKey");
					if (String.IsNullOrEmpty(propertyKey) == false)
					{
						UInt64 parameterId = StringConvert.ToUInt64(xmlElement.InnerText);
						AddParameterId(propertyKey, parameterId);
					}
				}
			}
		}
		private void Load_Materials(XmlElement xmlCategoryElement)
		{
			foreach (Object obj in xmlCategoryElement.ChildNodes)
			{
				XmlElement xmlElement = obj as XmlElement;
				if (xmlElement == null)
				{
					continue;
				}
				//------------------------------
				// <Material>の時
				//------------------------------
				if (xmlElement.Name == "Material")
				{
					String materialColor = xmlElement.GetAttribute("Color");
					if (String.IsNullOrEmpty(materialColor) == false)
					{
						// The Color attribute is stored as an unsigned 32-bit key. Save writes it
						// back in decimal with UInt32.ToString.
						UInt32 color = StringConvert.ToUInt32(materialColor);
						UInt64 materialId = StringConvert.ToUInt64(xmlElement.InnerText);
						AddMaterialId(color, materialId);
					}
				}
			}
		}
		private void Load_Levels(XmlElement xmlCategoryElement)
		{
			foreach (Object obj in xmlCategoryElement.ChildNodes)
			{
				XmlElement xmlElement = obj as XmlElement;
				if (xmlElement == null)
				{
					continue;
				}
				//------------------------------
				// <Level>の時
				//------------------------------
				if (xmlElement.Name == "Level")
				{
					String contentId = xmlElement.GetAttribute("ContentID");
					String floorId = xmlElement.GetAttribute("FloorID");
					// Both attributes must be present and non-empty. If either is missing, the
					// Level element is skipped.
					if ((String.IsNullOrEmpty(contentId) == false) &&
						(String.IsNullOrEmpty(floorId) == false))
					{
						Int32 cId = StringConvert.ToInt32(contentId);
						Int32 fId = StringConvert.ToInt32(floorId);
						UInt64 levelId = StringConvert.ToUInt64(xmlElement.InnerText);
						// The tuple order is (ContentID, FloorID), which matches Item1 and Item2
						// in Save_Levels.
						AddLevelId(new Tuple<Int32, Int32>(cId, fId), levelId);
					}
				}
			}
		}
		private void Load_Elements(XmlElement xmlCategoryElement)
		{
			foreach (Object obj in xmlCategoryElement.ChildNodes)
			{
				XmlElement xmlElement = obj as XmlElement;
				if (xmlElement == null)
				{
					continue;
				}
				//------------------------------
				// <Element>の時
				//------------------------------
				if (xmlElement.Name == "Element")
				{
					String fileElemId = xmlElement.GetAttribute("FileElementID");
					if (String.IsNullOrEmpty(fileElemId) == false)
					{
						// The attribute is parsed as Int32. Save_Elements, however, writes the key
						// reinterpreted as UInt32.
						Int32 fileElementId = StringConvert.ToInt32(fileElemId);
						UInt64 elementId = StringConvert.ToUInt64(xmlElement.InnerText);
						AddElementId(fileElementId, elementId);
					}
				}
			}
		}

		//==============================
		// XmlDocumentからXmlファイルへ保存
		//==============================
		public Boolean Save(String fileName)
		{
			//---------------------
			// <root></root>をもつXmlDocumentデータを作成する。
			//---------------------
			XmlDocument doc = new XmlDocument();
			// The root element carries a default namespace, and every element created below it
			// receives the same namespace URI so that it stays in that namespace.
			doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>\n" +
				"<root xmlns=\"urn:schemas-taldevia-systems-com:default.root\" >\n" +
				"</root>");
			//---------------------
			// 属性をもつ空の<Category>追加する。
			//---------------------
			XmlElement xmlRootElem = doc.DocumentElement;
			// All four categories are always written, even when a table is empty, in the order
			// Parameters, Materials, Levels, Elements.
			if (xmlRootElem == null)
			{
				return false;
			}
			{
				// <Category ID="Parameters">
				XmlElement xmlElem = doc.CreateElement("Category", xmlRootElem.NamespaceURI);
				if (xmlElem != null)
				{
					// The element is appended before SetAttribute is called. The result is the
					// same either way, because the element is already fully built when it is
					// saved.
					xmlRootElem.AppendChild(xmlElem);
					xmlElem.SetAttribute("ID", "Parameters");
					//---------------------
					// 子要素を追加する。
					//---------------------
					Save_Parameters(doc, xmlElem);
				}

				// <Category ID="Materials">
				xmlElem = doc.CreateElement("Category", xmlRootElem.NamespaceURI);
				if (xmlElem != null)
				{
					xmlRootElem.AppendChild(xmlElem);
					xmlElem.SetAttribute("ID", "Materials");
					//---------------------
					// 子要素を追加する。
					//---------------------
					Save_Materials(doc, xmlElem);
				}

				// <Category ID="Levels">
				xmlElem = doc.CreateElement("Category", xmlRootElem.NamespaceURI);
				if (xmlElem != null)
				{
					xmlRootElem.AppendChild(xmlElem);
					xmlElem.SetAttribute("ID", "Levels");
					//---------------------
					// 子要素を追加する。
					//---------------------
					Save_Levels(doc, xmlElem);
				}

				// <Category ID="Elements">
				xmlElem = doc.CreateElement("Category", xmlRootElem.NamespaceURI);
				if (xmlElem != null)
				{
					xmlRootElem.AppendChild(xmlElem);
					xmlElem.SetAttribute("ID", "Elements");
					//---------------------
					// 子要素を追加する。
					//---------------------
					Save_Elements(doc, xmlElem);
				}
			}
			//---------------------
			// Xmlファイルに書き込む。
			//---------------------
			doc.Save(fileName);
			return true;
		}
		/// <summary>
		/// Writes one &lt;Parameter PropertyKey="key"&gt;id&lt;/Parameter&gt; element per entry, in
		/// the table's enumeration order.
		/// </summary>
		private void Save_Parameters(XmlDocument doc, XmlElement xmlCategoryElement)
		{
			// Looping over Keys and then using the indexer reads the value for a key that is known
			// to exist, so the lookup cannot throw.
			foreach (String propertyKey in parameterIdsOfPropertyKey.Keys)
			{
				XmlElement xmlElement = doc.CreateElement("Parameter", xmlCategoryElement.NamespaceURI);
				if (xmlElement != null)
				{
					xmlCategoryElement.AppendChild(xmlElement);
					xmlElement.SetAttribute("PropertyKey", propertyKey);
					UInt64 value = parameterIdsOfPropertyKey[propertyKey];
					xmlElement.InnerText = value.ToString();
				}
			}
		}
		/// <summary>
		/// Writes one &lt;Material Color="decimal color"&gt;id&lt;/Material&gt; element per entry.
		/// </summary>
		private void Save_Materials(XmlDocument doc, XmlElement xmlCategoryElement)
		{
			foreach (UInt32 color in materialIdsOfColor.Keys)
			{
				XmlElement xmlElement = doc.CreateElement("Material", xmlCategoryElement.NamespaceURI);
				if (xmlElement != null)
				{
					xmlCategoryElement.AppendChild(xmlElement);
					xmlElement.SetAttribute("Color", color.ToString());
					UInt64 value = materialIdsOfColor[color];
					xmlElement.InnerText = value.ToString();
				}
			}
		}
		/// <summary>
		/// Writes one &lt;Level ContentID=".." FloorID=".."&gt;id&lt;/Level&gt; element per entry,
		/// taking ContentID from Item1 and FloorID from Item2.
		/// </summary>
		private void Save_Levels(XmlDocument doc, XmlElement xmlCategoryElement)
		{
			foreach (Tuple<Int32, Int32> levelKey in levelIdsOfFloorID.Keys)
			{
				XmlElement xmlElement = doc.CreateElement("Level", xmlCategoryElement.NamespaceURI);
				if (xmlElement != null)
				{
					xmlCategoryElement.AppendChild(xmlElement);
					Int32 cid = levelKey.Item1;
					xmlElement.SetAttribute("ContentID", cid.ToString());
					Int32 fid = levelKey.Item2;
					xmlElement.SetAttribute("FloorID", fid.ToString());
					UInt64 value = levelIdsOfFloorID[levelKey];
					xmlElement.InnerText = value.ToString();
				}
			}
		}
		/// <summary>
		/// Writes one &lt;Element FileElementID=".."&gt;id&lt;/Element&gt; element per entry.
		/// </summary>
		private void Save_Elements(XmlDocument doc, XmlElement xmlCategoryElement)
		{
			foreach (Int32 fileElemId in elementIdsOfFileElemID.Keys)
			{
				XmlElement xmlElement = doc.CreateElement("Element", xmlCategoryElement.NamespaceURI);
				if (xmlElement != null)
				{
					xmlCategoryElement.AppendChild(xmlElement);
					// The unchecked cast keeps the bit pattern, so a negative key is written as a
					// large unsigned value. For example, -1 becomes 4294967295, and 5 stays 5.
					UInt32 fid = unchecked((UInt32)fileElemId);
					xmlElement.SetAttribute("FileElementID", fid.ToString());
					UInt64 value = elementIdsOfFileElemID[fileElemId];
					xmlElement.InnerText = value.ToString();
				}
			}
		}

		//==============================
		// 対照表の検査
		//==============================
		public Boolean ContainsParameter(String propertyKey)
		{
			// Use this to tell a missing key apart from a stored id of 0, because GetParameterId
			// returns 0 in both cases.
			return parameterIdsOfPropertyKey.ContainsKey(propertyKey);
		}
		public Boolean ContainsMaterial(UInt32 color)
		{
			return materialIdsOfColor.ContainsKey(color);
		}
		public Boolean ContainsLevel(Tuple<Int32, Int32> levelKey)
		{
			return levelIdsOfFloorID.ContainsKey(levelKey);
		}
		public Boolean ContainsElement(Int32 fileElementId)
		{
			return elementIdsOfFileElemID.ContainsKey(fileElementId);
		}

		//==============================
		// 対照表の読込
		//==============================
		public UInt64 GetParameterId(String propertyKey)
		{
			UInt64 parameterId, ret;
			// TryGetValue does a single lookup. A missing key gives 0UL instead of throwing, as in
			// the other three Get methods.
			ret = parameterIdsOfPropertyKey.TryGetValue(propertyKey, out parameterId) ? parameterId : 0UL;
			return ret;
		}
		public UInt64 GetMaterialId(UInt32 color)
		{
			UInt64 materialId, ret;
			// For example, GetMaterialId(0xFF0000) returns the stored id if that color was added
			// or loaded, and 0 otherwise.
			ret = materialIdsOfColor.TryGetValue(color, out materialId) ? materialId : 0UL;
			return ret;
		}
		/// <summary>
		/// The key only needs to match by value, so new Tuple&lt;Int32, Int32&gt;(cId, fId) works
		/// without keeping the original instance.
		/// </summary>
		public UInt64 GetLevelId(Tuple<Int32, Int32> levelKey)
		{
			UInt64 levelId, ret;
			ret = levelIdsOfFloorID.TryGetValue(levelKey, out levelId) ? levelId : 0UL;
			return ret;
		}
		public UInt64 GetElementId(Int32 fileElementId)
		{
			UInt64 elementId, ret;
			ret = elementIdsOfFileElemID.TryGetValue(fileElementId, out elementId) ? elementId : 0UL;
			return ret;
		}

		//==============================
		// 対照表の書込
		//==============================
		public void AddParameterId(String propertyKey, UInt64 parameterId)
		{
			// Assigning through the indexer inserts a new key or overwrites an existing one;
			// unlike Dictionary.Add, it never throws on a duplicate. A null key still throws.
			parameterIdsOfPropertyKey[propertyKey] = parameterId;
		}
		public void AddMaterialId(UInt32 color, UInt64 materialId)
		{
			materialIdsOfColor[color] = materialId;
		}
		/// <summary>
		/// The Tuple is stored as given and used as the key from then on.
		/// </summary>
		public void AddLevelId(Tuple<Int32, Int32> levelKey, UInt64 levelId)
		{
			levelIdsOfFloorID[levelKey] = levelId;
		}
		/// <summary>
		/// Keys may be negative. Save writes them in their unsigned form.
		/// </summary>
		public void AddElementId(Int32 fileElementId, UInt64 elementId)
		{
			elementIdsOfFileElemID[fileElementId] = elementId;
		}
	}
}
