namespace BallCalibrator.Core;

/// <summary>三维向量（米或米/秒，台面坐标系或球坐标系）。</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public double Length => System.Math.Sqrt(X * X + Y * Y + Z * Z);

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
}
