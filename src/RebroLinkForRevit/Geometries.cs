using System.Collections.Generic;
using DotCAD.Math;

namespace RebroLinkForRevit.Geometries
{
	public class RevitGeometry
	{
		/// <summary>
		/// 0 when the geometry has no colour of its own.
		/// </summary>
		public uint MaterialColor;
	}

	public class RevitGeometries : List<RevitGeometry>
	{
	}

	public class RevitPolygonMesh : RevitGeometry
	{
		public class Mesh
		{
			public uint MaterialColor;

			/// <summary>
			/// In millimetres.
			/// </summary>
			public List<Point> Vertices = new List<Point>();

			/// <summary>
			/// Each face lists the indices of its vertices, at least three.
			/// </summary>
			public List<int[]> Faces = new List<int[]>();
		}

		public List<Mesh> Meshes = new List<Mesh>();
	}

	public class RevitSolid : RevitGeometry
	{
		public RevitPolygonMesh OriginalMesh;
	}

	public abstract class RevitLoop : RevitGeometry
	{
	}

	public class RevitRectangle : RevitLoop
	{
		public Rectangle Shape;
	}

	public class RevitCircle : RevitLoop
	{
		public Circle Shape;
	}

	public class RevitEllipse : RevitLoop
	{
		public Ellipse Shape;
	}

	public class RevitPolyface : RevitLoop
	{
		public Polyface Shape;
	}

	public class RevitCurveLoop : RevitLoop
	{
		public List<RevitCurve> Curves = new List<RevitCurve>();
	}

	public class RevitCurve
	{
		public Point PointS;
	}
}
