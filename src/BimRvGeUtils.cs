using DotCAD.Math;
using RebroLinkForRevit.Geometries;

namespace RebroLinkBimRv
{
	public partial class BimRvGeUtils
	{
		/// <summary>
		/// Feet to millimetres: 1 ft = 304.8 mm, so 2 ft gives 609.6 mm.
		/// </summary>
		public const double ToMillimeterScale = 304.8;

		/// <summary>
		/// Equals 1/304.8, so multiplying millimetres by it gives feet: 609.6 × this = 2.
		/// </summary>
		public const double ToInchScale = 0.0032808398950131233;

		/// <summary>
		/// Always passes true as the third argument. It returns the same p so calls can be nested.
		/// </summary>
		public unsafe static OdGePoint3d* CreateGePoint3d(OdGePoint3d* p, Point point)
		{
			CreateGePoint3d(p, point, true);
			return p;
		}

		/// <summary>
		/// With isScale, millimetres become feet: (609.6, 0, 304.8) gives (2, 0, 1).
		/// </summary>
		public unsafe static void CreateGePoint3d(OdGePoint3d* p, Point point, bool isScale)
		{
			double scale = isScale ? ToInchScale : 1.0;
			p->x = point.X * scale;
			p->y = point.Y * scale;
			p->z = point.Z * scale;
		}

		/// <summary>
		/// Adds one node per mesh of a polygon mesh, or of a solid's OriginalMesh, with its points in
		/// feet and the material that getMaterialId gives for the mesh's colour; a mesh without a
		/// colour takes the geometry's, else defaultColor. Any other kind of geometry adds nothing
		/// and gives false.
		/// </summary>
		public unsafe static bool AddGeometryNodes(NativeGeometryNode* nodes, RevitGeometry revitGeometry, uint defaultColor, System.Func<uint, ulong> getMaterialId)
		{
			uint color = revitGeometry.MaterialColor != 0U ? revitGeometry.MaterialColor : defaultColor;
			if (typeof(RevitSolid).IsInstanceOfType(revitGeometry))
			{
				return AddGeometryNodes(nodes, ((RevitSolid)revitGeometry).OriginalMesh, color, getMaterialId);
			}
			if (!typeof(RevitPolygonMesh).IsInstanceOfType(revitGeometry))
			{
				return false;
			}
			foreach (RevitPolygonMesh.Mesh mesh in ((RevitPolygonMesh)revitGeometry).Meshes)
			{
				OdGePoint3d[] points = new OdGePoint3d[mesh.Vertices.Count];
				// Each face goes into the face list as its vertex count, then its vertex indices.
				System.Collections.Generic.List<int> faceList = new System.Collections.Generic.List<int>();
				foreach (int[] face in mesh.Faces)
				{
					faceList.Add(face.Length);
					faceList.AddRange(face);
				}
				int[] faces = faceList.ToArray();
				fixed (OdGePoint3d* p = points)
				fixed (int* f = faces)
				{
					for (int i = 0; i < points.Length; i++)
					{
						CreateGePoint3d(p + i, mesh.Vertices[i]);
					}
					OdResult result = NativeMethods.AddMeshNode(nodes, p, points.Length, f, faces.Length, getMaterialId(mesh.MaterialColor != 0U ? mesh.MaterialColor : color));
					if (result != OdResult.eOk)
					{
						ExportLogger.WriteLine("Mesh skipped: " + result);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Rectangles, circles and ellipses give their center, polyfaces give Shape.Point and curve
		/// loops give the start of their first curve. Any other loop type gives Point.Empty.
		/// </summary>
		public static Point GetFirstPoint(RevitLoop revitLoop)
		{
			if (typeof(RevitRectangle).IsInstanceOfType(revitLoop))
			{
				return ((RevitRectangle)revitLoop).Shape.Center;
			}
			if (typeof(RevitCircle).IsInstanceOfType(revitLoop))
			{
				return ((RevitCircle)revitLoop).Shape.Center;
			}
			if (typeof(RevitEllipse).IsInstanceOfType(revitLoop))
			{
				return ((RevitEllipse)revitLoop).Shape.Center;
			}
			if (typeof(RevitPolyface).IsInstanceOfType(revitLoop))
			{
				return ((RevitPolyface)revitLoop).Shape.Point;
			}
			if (typeof(RevitCurveLoop).IsInstanceOfType(revitLoop))
			{
				return GetFirstPoint((RevitCurveLoop)revitLoop);
			}
			return Point.Empty;
		}

		/// <summary>
		/// A loop with no curves gives Point.Empty.
		/// </summary>
		private static Point GetFirstPoint(RevitCurveLoop revitCurveLoop)
		{
			System.Collections.Generic.List<RevitCurve>.Enumerator enumerator = revitCurveLoop.Curves.GetEnumerator();
			if (enumerator.MoveNext())
			{
				return enumerator.Current.PointS;
			}
			return Point.Empty;
		}

		private static Point GetFirstPoint(RevitPolyface revitPolyface)
		{
			return revitPolyface.Shape.Point;
		}

		private static Point GetFirstPoint(RevitEllipse revitEllipse)
		{
			return revitEllipse.Shape.Center;
		}

		private static Point GetFirstPoint(RevitCircle revitCircle)
		{
			return revitCircle.Shape.Center;
		}

		private static Point GetFirstPoint(RevitRectangle revitRectangle)
		{
			return revitRectangle.Shape.Center;
		}
	}
}
