/*
 * Builds a family file for one MEP family. The static Create finds the family and its parts in the
 * Revit data, copies the matching category template to a file named after the family, loads that
 * copy, and adds each geometry of the parts as a generic model element. Each element comes from
 * its own native node array, filled by BimRvGeUtils.AddGeometryNodes and freed after use.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using DotCAD.Math;
using RebroLinkForRevit.Documents;
using RebroLinkForRevit.Geometries;

namespace RebroLinkBimRv
{
	public partial class BimRvFamilyDatabase : BimRvDatabase
	{
		public unsafe BimRvFamilyDatabase(HostServices* svcs)
			: base(svcs)
		{
		}

		public unsafe static BimRvFamilyDatabase Create(HostServices* svcs, RevitFile revitFile, int revitContentID, int revitMEPFamilyID, int revitPartsID, string familyName, ref string fullFileName)
		{
			BimRvFamilyDatabase bimRvFamilyDatabase = null;
			RevitContents revitContents = revitFile.get_Contents(revitContentID);
			RevitParts revitParts;
			RevitMEPFamily revitMEPFamily;
			// If any of the three lookups fails, the method returns null before anything is logged
			// or copied.
			if (revitContents == null || (revitMEPFamily = revitContents.MEPFamilies[revitMEPFamilyID]) == null || (revitParts = revitContents.get_Parts(revitPartsID)) == null)
			{
				return null;
			}
			ExportLogger.WriteLine("BimRvFamilyDatabase::Create [" + familyName + "]");
			ExportLogger.EnterSection();
			string familyTemplateName = GetFamilyTemplateName((RevitEnum.BuiltInCategory)revitMEPFamily.CategoryID, revitMEPFamily.PartType);
			// ProjectTemplatesFolder is joined by plain concatenation, so it must end with a
			// separator; the family file goes into the same folder.
			string templateFileName = BimRvSetting.ProjectTemplatesFolder + familyTemplateName + ".rfa";
			string familyFileName = BimRvSetting.ProjectTemplatesFolder + familyName + ".rfa";
			if (!File.Exists(templateFileName))
			{
				ExportLogger.LeaveSection();
				return null;
			}
			// An existing family file of that name is overwritten.
			File.Copy(templateFileName, familyFileName, overwrite: true);
			// fullFileName is set only once the copy exists; on the earlier null returns it keeps
			// the caller's value.
			fullFileName = familyFileName;
			bimRvFamilyDatabase = new BimRvFamilyDatabase(svcs);
			bimRvFamilyDatabase.LoadFile(familyFileName);
			if (!bimRvFamilyDatabase.Create(revitParts.Geometries, revitParts.Connectors, isPolygonMeshFamilyNest: true))
			{
				bimRvFamilyDatabase.Dispose();
				bimRvFamilyDatabase = null;
			}
			ExportLogger.LeaveSection();
			return bimRvFamilyDatabase;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool Create(RevitGeometries revitGeometries, RevitConnectors revitConnectors, [MarshalAs(UnmanagedType.U1)] bool isPolygonMeshFamilyNest)
		{
			// Every geometry is tried in order; a skipped one does not stop the rest.
			System.Collections.IEnumerator enumerator = revitGeometries.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					RevitGeometry revitGeometry = (RevitGeometry)enumerator.Current;
					CreateGeometryElement(revitGeometry);
				}
			}
			finally
			{
				System.IDisposable disposable = enumerator as System.IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}
			return true;
		}

		/// <summary>
		/// A polygon mesh, or a solid through its OriginalMesh, becomes one element; other kinds are
		/// logged and skipped.
		/// </summary>
		private unsafe void CreateGeometryElement(RevitGeometry revitGeometry)
		{
			NativeGeometryNode* nodes = NativeMethods.CreateGeometryNodeArray();
			// The family file has no materials, so every mesh takes material 0.
			if (BimRvGeUtils.AddGeometryNodes(nodes, revitGeometry, 0U, color => 0UL))
			{
				ulong elementId = 0UL;
				CreateElement(RevitEnum.BuiltInCategory.OST_GenericModel, nodes, &elementId);
			}
			else
			{
				ExportLogger.WriteLine("Skipped geometry [" + revitGeometry.GetType().Name + "]");
			}
			// Freed on both branches, after CreateElement has used the nodes, since CreateElement
			// leaves their release to the caller.
			Module1.nj(*(long*)nodes - 16L);
			Module1.delete((void*)nodes, 8UL);
		}
	}
}
