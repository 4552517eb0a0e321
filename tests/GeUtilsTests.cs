/*
 * Checks two geometry helpers: GetFirstPoint, which takes the point of each loop kind, and
 * CreateGePoint3d, which fills a caller-supplied point through a pointer.
 */
using DotCAD.Math;
using RebroLinkForRevit.Geometries;
using Xunit;

namespace RebroLinkBimRv.Tests
{
	public class GeUtilsTests
	{
		[Fact]
		public void GetFirstPointGivesTheShapesPointForEachKindOfLoop()
		{
			Point point = new Point(1, 2, 3);

			Assert.Equal(point, BimRvGeUtils.GetFirstPoint(new RevitRectangle { Shape = new Rectangle { Center = point } }));
			Assert.Equal(point, BimRvGeUtils.GetFirstPoint(new RevitCircle { Shape = new Circle { Center = point } }));
			Assert.Equal(point, BimRvGeUtils.GetFirstPoint(new RevitEllipse { Shape = new Ellipse { Center = point } }));
			Assert.Equal(point, BimRvGeUtils.GetFirstPoint(new RevitPolyface { Shape = new Polyface { Point = point } }));
			RevitCurveLoop curveLoop = new RevitCurveLoop();
			// An empty curve loop gives Point.Empty, and a filled one gives its first curve's
			// start point rather than any later curve's.
			Assert.Equal(Point.Empty, BimRvGeUtils.GetFirstPoint(curveLoop));
			curveLoop.Curves.Add(new RevitCurve { PointS = point });
			curveLoop.Curves.Add(new RevitCurve { PointS = new Point(4, 5, 6) });
			Assert.Equal(point, BimRvGeUtils.GetFirstPoint(curveLoop));
		}

		[Fact]
		public unsafe void CreateGePoint3dScalesMillimetresToFeetOnlyWhenAsked()
		{
			OdGePoint3d p;
			Point point = new Point(609.6, 0, 304.8);

			// The returned pointer is the one passed in; by default values are divided by 304.8 mm
			// a foot, so 609.6 becomes 2 and 304.8 becomes 1.
			Assert.True(&p == BimRvGeUtils.CreateGePoint3d(&p, point));
			Assert.Equal(new[] { 2.0, 0.0, 1.0 }, new[] { p.x, p.y, p.z });

			// Passing false copies the millimetre values unchanged.
			BimRvGeUtils.CreateGePoint3d(&p, point, false);
			Assert.Equal(new[] { 609.6, 0.0, 304.8 }, new[] { p.x, p.y, p.z });
		}
	}
}
