// Stand-in for the game engine (Microsoft.Xna.Framework): the math types, with the engine's conventions
// (row vectors, right-handed, matrices multiplied left to right). Only the members this project calls.
using System;

namespace Microsoft.Xna.Framework
{
    public static class MathHelper
    {
        public const float Pi = (float)Math.PI;
        public const float PiOver2 = Pi / 2f;
        public const float PiOver4 = Pi / 4f;

        public static float ToRadians(float degrees)
        {
            return degrees * Pi / 180f;
        }
    }

    public struct Point
    {
        public int X;
        public int Y;

        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int Left { get { return X; } }
        public int Top { get { return Y; } }
        public int Right { get { return X + Width; } }
        public int Bottom { get { return Y + Height; } }

        public bool Contains(Vector2 point)
        {
            return point.X >= X && point.X < Right && point.Y >= Y && point.Y < Bottom;
        }
    }

    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 UnitY { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 UnitZ { get { return new Vector3(0f, 0f, 1f); } }

        public float Length()
        {
            return (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Vector3 Normalize(Vector3 v)
        {
            return v * (1f / v.Length());
        }

        public static Vector3 Min(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        }

        public static Vector3 Max(Vector3 a, Vector3 b)
        {
            return new Vector3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        }

        /// <summary>The point times the matrix, as a row vector with w = 1 (translation applied).</summary>
        public static Vector3 Transform(Vector3 v, Matrix m)
        {
            return new Vector3(v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
                               v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
                               v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator -(Vector3 v) { return new Vector3(-v.X, -v.Y, -v.Z); }
        public static Vector3 operator *(Vector3 v, float s) { return new Vector3(v.X * s, v.Y * s, v.Z * s); }
        public static Vector3 operator *(float s, Vector3 v) { return v * s; }
    }

    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Identity
        {
            get { return new Matrix { M11 = 1f, M22 = 1f, M33 = 1f, M44 = 1f }; }
        }

        public static Matrix CreateScale(float scale)
        {
            return new Matrix { M11 = scale, M22 = scale, M33 = scale, M44 = 1f };
        }

        public static Matrix CreateTranslation(Vector3 position)
        {
            Matrix m = Identity;
            m.M41 = position.X;
            m.M42 = position.Y;
            m.M43 = position.Z;
            return m;
        }

        public static Matrix CreateRotationX(float radians)
        {
            return CreateFromAxisAngle(new Vector3(1f, 0f, 0f), radians);
        }

        public static Matrix CreateRotationY(float radians)
        {
            return CreateFromAxisAngle(Vector3.UnitY, radians);
        }

        public static Matrix CreateRotationZ(float radians)
        {
            return CreateFromAxisAngle(Vector3.UnitZ, radians);
        }

        /// <summary>Rotation by the given angle about a unit axis, counter-clockwise looking down the axis.</summary>
        public static Matrix CreateFromAxisAngle(Vector3 axis, float angle)
        {
            float x = axis.X, y = axis.Y, z = axis.Z;
            float s = (float)Math.Sin(angle), c = (float)Math.Cos(angle);
            float t = 1f - c;
            return new Matrix
            {
                M11 = x * x * t + c, M12 = x * y * t + z * s, M13 = x * z * t - y * s,
                M21 = x * y * t - z * s, M22 = y * y * t + c, M23 = y * z * t + x * s,
                M31 = x * z * t + y * s, M32 = y * z * t - x * s, M33 = z * z * t + c,
                M44 = 1f
            };
        }

        public static Matrix CreateLookAt(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            Vector3 zAxis = Vector3.Normalize(cameraPosition - cameraTarget);
            Vector3 xAxis = Vector3.Normalize(Vector3.Cross(cameraUpVector, zAxis));
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
            return new Matrix
            {
                M11 = xAxis.X, M12 = yAxis.X, M13 = zAxis.X,
                M21 = xAxis.Y, M22 = yAxis.Y, M23 = zAxis.Y,
                M31 = xAxis.Z, M32 = yAxis.Z, M33 = zAxis.Z,
                M41 = -Vector3.Dot(xAxis, cameraPosition),
                M42 = -Vector3.Dot(yAxis, cameraPosition),
                M43 = -Vector3.Dot(zAxis, cameraPosition),
                M44 = 1f
            };
        }

        /// <summary>
        /// Unlike the engine, which throws when the field of view is not between zero and pi, when
        /// either plane distance is zero or less, or when the near distance is not below the far
        /// one, this stub checks none of these. It returns whatever the tangent and the divisions
        /// give.
        /// </summary>
        public static Matrix CreatePerspectiveFieldOfView(float fieldOfView, float aspectRatio, float nearPlaneDistance, float farPlaneDistance)
        {
            float yScale = 1f / (float)Math.Tan(fieldOfView / 2f);
            return new Matrix
            {
                M11 = yScale / aspectRatio,
                M22 = yScale,
                M33 = farPlaneDistance / (nearPlaneDistance - farPlaneDistance),
                M34 = -1f,
                M43 = nearPlaneDistance * farPlaneDistance / (nearPlaneDistance - farPlaneDistance)
            };
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            float[] x = a.ToArray(), y = b.ToArray(), r = new float[16];
            for (int row = 0; row < 4; row++)
                for (int col = 0; col < 4; col++)
                    for (int k = 0; k < 4; k++)
                        r[row * 4 + col] += x[row * 4 + k] * y[k * 4 + col];
            return new Matrix
            {
                M11 = r[0], M12 = r[1], M13 = r[2], M14 = r[3],
                M21 = r[4], M22 = r[5], M23 = r[6], M24 = r[7],
                M31 = r[8], M32 = r[9], M33 = r[10], M34 = r[11],
                M41 = r[12], M42 = r[13], M43 = r[14], M44 = r[15]
            };
        }

        private float[] ToArray()
        {
            return new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        }
    }

    public struct Plane
    {
        public Vector3 Normal;
        public float D;

        public Plane(Vector3 normal, float d)
        {
            Normal = normal;
            D = d;
        }
    }

    public struct Ray
    {
        public Vector3 Position;
        public Vector3 Direction;

        public Ray(Vector3 position, Vector3 direction)
        {
            Position = position;
            Direction = direction;
        }

        /// <summary>The distance along the ray to the plane, or null when the ray runs parallel to it or away from it.</summary>
        public float? Intersects(Plane plane)
        {
            float denominator = Vector3.Dot(Direction, plane.Normal);
            if (Math.Abs(denominator) < 1e-5f)
                return null;
            float distance = -(Vector3.Dot(plane.Normal, Position) + plane.D) / denominator;
            // Here any negative distance gives null. The engine instead returns zero when the
            // distance is negative by less than 1e-5, so a ray starting on the plane can hit it in
            // the engine but miss it in this stub.
            if (distance < 0f)
                return null;
            return distance;
        }
    }

    public struct BoundingSphere
    {
        public Vector3 Center;
        public float Radius;

        public BoundingSphere(Vector3 center, float radius)
        {
            Center = center;
            Radius = radius;
        }
    }

    public struct BoundingBox
    {
        public Vector3 Min;
        public Vector3 Max;

        public BoundingBox(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }

        public static BoundingBox CreateFromSphere(BoundingSphere sphere)
        {
            Vector3 extent = new Vector3(sphere.Radius, sphere.Radius, sphere.Radius);
            return new BoundingBox(sphere.Center - extent, sphere.Center + extent);
        }
    }

    public struct Color
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color(int r, int g, int b, int a)
        {
            R = (byte)Math.Max(0, Math.Min(255, r));
            G = (byte)Math.Max(0, Math.Min(255, g));
            B = (byte)Math.Max(0, Math.Min(255, b));
            A = (byte)Math.Max(0, Math.Min(255, a));
        }

        public Color(float r, float g, float b, float a)
            : this((int)Math.Round(r * 255f), (int)Math.Round(g * 255f), (int)Math.Round(b * 255f), (int)Math.Round(a * 255f))
        {
        }

        public static Color White { get { return new Color(255, 255, 255, 255); } }
        public static Color Black { get { return new Color(0, 0, 0, 255); } }
        public static Color Red { get { return new Color(255, 0, 0, 255); } }
        public static Color Gray { get { return new Color(128, 128, 128, 255); } }
        public static Color Transparent { get { return new Color(0, 0, 0, 0); } }

        internal System.Drawing.Color ToDrawing()
        {
            return System.Drawing.Color.FromArgb(A, R, G, B);
        }
    }

    public class GameTime
    {
        public TimeSpan TotalGameTime { get; internal set; }
        public TimeSpan ElapsedGameTime { get; internal set; }
    }
}
