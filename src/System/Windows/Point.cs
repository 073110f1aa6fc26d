namespace System.Windows
{
    /// <summary>
    /// The subset of the WPF point that the AUTO engines and views use, for the Linux build.
    /// </summary>
    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public static Vector operator -(Point point1, Point point2) => new(point1.X - point2.X, point1.Y - point2.Y);
        public static Point operator +(Point point, Vector vector) => new(point.X + vector.X, point.Y + vector.Y);
        public static Point operator -(Point point, Vector vector) => new(point.X - vector.X, point.Y - vector.Y);
    }

    /// <summary>
    /// The subset of the WPF vector that the AUTO engines and views use, for the Linux build.
    /// </summary>
    public struct Vector
    {
        public Vector(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Length => Math.Sqrt(LengthSquared);
        public double LengthSquared => X * X + Y * Y;

        public void Normalize()
        {
            double length = Length;
            X /= length;
            Y /= length;
        }

        /// <summary>The dot product.</summary>
        public static double Multiply(Vector vector1, Vector vector2) => vector1.X * vector2.X + vector1.Y * vector2.Y;

        public static Vector operator -(Vector vector) => new(-vector.X, -vector.Y);
        public static Vector operator +(Vector vector1, Vector vector2) => new(vector1.X + vector2.X, vector1.Y + vector2.Y);
        public static Vector operator -(Vector vector1, Vector vector2) => new(vector1.X - vector2.X, vector1.Y - vector2.Y);
        public static Vector operator *(Vector vector, double scalar) => new(vector.X * scalar, vector.Y * scalar);
        public static Vector operator *(double scalar, Vector vector) => new(vector.X * scalar, vector.Y * scalar);
        public static Vector operator /(Vector vector, double scalar) => new(vector.X / scalar, vector.Y / scalar);
    }
}
