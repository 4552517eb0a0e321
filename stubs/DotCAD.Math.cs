// Stand-in for DotCAD.Math, the maker's math library, which can't be had here. It holds only the
// members this program calls; the text conversions hand on to System.Convert.
using System;
using System.Globalization;

namespace DotCAD.Math
{
	/// <summary>
	/// A point in millimetres. Empty is the origin.
	/// </summary>
	public struct Point
	{
		public static readonly Point Empty = new Point();

		public double X;

		public double Y;

		public double Z;

		public Point(double x, double y, double z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}

	public class Rectangle
	{
		public Point Center;
	}

	public class Circle
	{
		public Point Center;
	}

	public class Ellipse
	{
		public Point Center;
	}

	public class Polyface
	{
		public Point Point;
	}

	/// <summary>
	/// Text that is not a value of the type throws, as System.Convert does.
	/// </summary>
	public static class StringConvert
	{
		public static bool ToBoolean(string text)
		{
			return Convert.ToBoolean(text, CultureInfo.InvariantCulture);
		}

		public static int ToInt32(string text)
		{
			return Convert.ToInt32(text, CultureInfo.InvariantCulture);
		}

		public static uint ToUInt32(string text)
		{
			return Convert.ToUInt32(text, CultureInfo.InvariantCulture);
		}

		public static ulong ToUInt64(string text)
		{
			return Convert.ToUInt64(text, CultureInfo.InvariantCulture);
		}
	}
}
