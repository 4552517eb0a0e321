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
