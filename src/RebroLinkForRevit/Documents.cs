using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using DotCAD.Math;
using RebroLinkForRevit.Elements;
using RebroLinkForRevit.Geometries;

namespace RebroLinkForRevit.Documents
{
	/// <summary>
	/// The document to export: its contents by ContentsID.
	/// </summary>
	public class RevitFile : Dictionary<int, RevitContents>
	{
		/// <summary>
		/// Returns null for an unknown ID.
		/// </summary>
		public RevitContents get_Contents(int contentsID)
		{
			RevitContents revitContents;
			return TryGetValue(contentsID, out revitContents) ? revitContents : null;
		}

		//==============================
		// Xmlファイルから読込
		//==============================
		/// <summary>
		/// Reads the document file, e.g. &lt;RevitFile&gt;&lt;Contents ID="1"&gt;...&lt;/Contents&gt;&lt;/RevitFile&gt;.
		/// Returns false when it can't be read, a required attribute is missing or an ID repeats.
		/// </summary>
		public bool Load(string fileName)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, external DTDs and entities named in the file are not fetched.
			doc.XmlResolver = null;
			try
			{
				doc.Load(fileName);
				XmlElement xmlRootElement = doc.DocumentElement;
				if (xmlRootElement == null)
				{
					return false;
				}
				foreach (XmlElement xmlContentsElement in xmlRootElement.SelectNodes("Contents"))
				{
					Load_Contents(xmlContentsElement);
				}
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		private void Load_Contents(XmlElement xmlContentsElement)
		{
			RevitContents revitContents = new RevitContents();
			revitContents.ContentsID = StringConvert.ToInt32(xmlContentsElement.GetAttribute("ID"));
			foreach (XmlElement xmlElement in xmlContentsElement.SelectNodes("*"))
			{
				if (xmlElement.Name == "ParameterOrder")
				{
					revitContents.ParameterOrders[xmlElement.GetAttribute("Key")] = StringConvert.ToInt32(xmlElement.InnerText);
				}
				else if (xmlElement.Name == "MEPFamily")
				{
					RevitMEPFamily revitMEPFamily = new RevitMEPFamily();
					revitMEPFamily.ID = StringConvert.ToInt32(xmlElement.GetAttribute("ID"));
					revitMEPFamily.CategoryID = StringConvert.ToInt32(xmlElement.GetAttribute("CategoryID"));
					revitMEPFamily.PartType = xmlElement.GetAttribute("PartType");
					revitContents.MEPFamilies.Add(revitMEPFamily.ID, revitMEPFamily);
				}
				else if (xmlElement.Name == "Parts")
				{
					RevitParts revitParts = new RevitParts();
					revitParts.ID = StringConvert.ToInt32(xmlElement.GetAttribute("ID"));
					Load_Geometries(xmlElement, revitParts.Geometries);
					revitContents.Parts.Add(revitParts.ID, revitParts);
				}
				else if (xmlElement.Name == "Element")
				{
					Load_Element(xmlElement, new RevitElement(), revitContents);
				}
				else if (xmlElement.Name == "PartsInstance")
				{
					RevitPartsInstance revitPartsInstance = new RevitPartsInstance();
					revitPartsInstance.PartsID = StringConvert.ToInt32(xmlElement.GetAttribute("PartsID"));
					Load_Element(xmlElement, revitPartsInstance, revitContents);
				}
			}
			Add(revitContents.ContentsID, revitContents);
		}

		private static void Load_Element(XmlElement xmlElement, RevitElement revitElement, RevitContents revitContents)
		{
			revitElement.ID = StringConvert.ToInt32(xmlElement.GetAttribute("ID"));
			revitElement.CategoryID = StringConvert.ToInt32(xmlElement.GetAttribute("CategoryID"));
			revitElement.MaterialColor = GetColor(xmlElement);
			revitElement.RebroEntityID = StringConvert.ToInt32(xmlElement.GetAttribute("EntityID"));
			revitElement.RebroExternalID = xmlElement.HasAttribute("ExternalID") ? StringConvert.ToUInt32(xmlElement.GetAttribute("ExternalID")) : 0U;
			revitElement.ElementClassName = xmlElement.GetAttribute("ClassName");
			foreach (XmlElement xmlParameterElement in xmlElement.SelectNodes("Parameter"))
			{
				RevitParameter revitParameter = new RevitParameter();
				revitParameter.ParameterKey = xmlParameterElement.GetAttribute("Key");
				revitParameter.Name = xmlParameterElement.GetAttribute("Name");
				revitElement.Parameters.Add(revitParameter);
			}
			Load_Geometries(xmlElement, revitElement.Geometries);
			revitContents.Elements.Add(revitElement.ID, revitElement);
		}

		/// <summary>
		/// Reads the PolygonMesh and Solid children; a Solid holds its original PolygonMesh.
		/// </summary>
		private static void Load_Geometries(XmlElement xmlElement, RevitGeometries revitGeometries)
		{
			foreach (XmlElement xmlGeometryElement in xmlElement.SelectNodes("PolygonMesh|Solid"))
			{
				if (xmlGeometryElement.Name == "PolygonMesh")
				{
					revitGeometries.Add(Load_PolygonMesh(xmlGeometryElement));
				}
				else
				{
					RevitSolid revitSolid = new RevitSolid();
					revitSolid.MaterialColor = GetColor(xmlGeometryElement);
					revitSolid.OriginalMesh = Load_PolygonMesh((XmlElement)xmlGeometryElement.SelectSingleNode("PolygonMesh"));
					revitGeometries.Add(revitSolid);
				}
			}
		}

		/// <summary>
		/// Each Mesh lists its vertices in millimetres, &lt;Vertex X="0" Y="0" Z="0"/&gt;, and its faces as
		/// vertex indices, &lt;Face&gt;0 1 2&lt;/Face&gt;.
		/// </summary>
		private static RevitPolygonMesh Load_PolygonMesh(XmlElement xmlGeometryElement)
		{
			RevitPolygonMesh revitPolygonMesh = new RevitPolygonMesh();
			revitPolygonMesh.MaterialColor = GetColor(xmlGeometryElement);
			foreach (XmlElement xmlMeshElement in xmlGeometryElement.SelectNodes("Mesh"))
			{
				RevitPolygonMesh.Mesh mesh = new RevitPolygonMesh.Mesh();
				mesh.MaterialColor = GetColor(xmlMeshElement);
				foreach (XmlElement xmlVertexElement in xmlMeshElement.SelectNodes("Vertex"))
				{
					mesh.Vertices.Add(new Point(XmlConvert.ToDouble(xmlVertexElement.GetAttribute("X")), XmlConvert.ToDouble(xmlVertexElement.GetAttribute("Y")), XmlConvert.ToDouble(xmlVertexElement.GetAttribute("Z"))));
				}
				foreach (XmlElement xmlFaceElement in xmlMeshElement.SelectNodes("Face"))
				{
					string[] indices = xmlFaceElement.InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					mesh.Faces.Add(Array.ConvertAll(indices, StringConvert.ToInt32));
				}
				revitPolygonMesh.Meshes.Add(mesh);
			}
			return revitPolygonMesh;
		}

		/// <summary>
		/// The Color attribute, a decimal RGB value as the pause file writes it; 0 when absent.
		/// </summary>
		private static uint GetColor(XmlElement xmlElement)
		{
			return xmlElement.HasAttribute("Color") ? StringConvert.ToUInt32(xmlElement.GetAttribute("Color")) : 0U;
		}
	}

	/// <summary>
	/// Items by ID, enumerated in the order they were added. An unknown ID gives null.
	/// </summary>
	public class RevitItems<T> : IEnumerable<T> where T : class
	{
		private Dictionary<int, T> items = new Dictionary<int, T>();

		public T this[int id]
		{
			get
			{
				T item;
				return items.TryGetValue(id, out item) ? item : null;
			}
		}

		/// <summary>
		/// A repeated ID throws.
		/// </summary>
		public void Add(int id, T item)
		{
			items.Add(id, item);
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class RevitContents
	{
		public int ContentsID;

		public RevitItems<RevitElement> Elements = new RevitItems<RevitElement>();

		public RevitItems<RevitMEPFamily> MEPFamilies = new RevitItems<RevitMEPFamily>();

		internal RevitItems<RevitParts> Parts = new RevitItems<RevitParts>();

		/// <summary>
		/// The rank of each parameter key among the exported parameters.
		/// </summary>
		public Dictionary<string, int> ParameterOrders = new Dictionary<string, int>();

		/// <summary>
		/// Returns null for an unknown ID.
		/// </summary>
		public RevitParts get_Parts(int partsID)
		{
			return Parts[partsID];
		}
	}

	public class RevitElement
	{
		public int ID;

		public int CategoryID;

		public uint MaterialColor;

		public int RebroEntityID;

		/// <summary>
		/// 0 when the element has none.
		/// </summary>
		public uint RebroExternalID;

		public string ElementClassName;

		public List<RevitParameter> Parameters = new List<RevitParameter>();

		public RevitGeometries Geometries = new RevitGeometries();
	}

	public class RevitParameter
	{
		/// <summary>
		/// A prefix, a dot and a name, e.g. "Custom.Width".
		/// </summary>
		public string ParameterKey;

		public string Name;
	}

	public class RevitParts
	{
		public int ID;

		public RevitGeometries Geometries = new RevitGeometries();

		public RevitConnectors Connectors = new RevitConnectors();
	}

	/// <summary>
	/// A parts definition's connectors; nothing of them is exported yet.
	/// </summary>
	public class RevitConnectors
	{
	}

	public class RevitMEPFamily
	{
		public int ID;

		public int CategoryID;

		public string PartType;
	}
}
