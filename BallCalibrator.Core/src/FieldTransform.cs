/*
 * Converts between the tracker's camera frame and the table frame for one geometry's pitch, roll,
 * yaw, camera height and Z shift. The constructor passes the three camera unit axes through roll,
 * then pitch, then yaw, then a Y flip, and stores the results as matrix columns. The matrix is
 * orthogonal, so the reverse direction uses its transpose. Points also shift by (0, CameraHeight,
 * ZShift).
 */
namespace BallCalibrator.Core;

/// <summary>
/// 把追踪器的球坐标系内的向量转到台面坐标系，以及反向转换。
/// </summary>
public sealed class FieldTransform
{
    // 合成后的旋转矩阵列向量分别是球坐标系内 x_c、y_c、z_c 对应台面系的方向（先 roll 再 pitch 最后 yaw）
    private readonly double _m00, _m01, _m02, _m10, _m11, _m12, _m20, _m21, _m22, _height, _zShift;

    public FieldTransform(TrackerGeometry g)
    {
        // Angles are converted from degrees to radians.
        double pitch = g.PitchDeg * System.Math.PI / 180, roll = g.RollDeg * System.Math.PI / 180, yaw = g.YawDeg * System.Math.PI / 180;
        double cp = System.Math.Cos(pitch), sp = System.Math.Sin(pitch), cr = System.Math.Cos(roll), sr = System.Math.Sin(roll), cy = System.Math.Cos(yaw), sy = System.Math.Sin(yaw);
        Vec3 Map(double xc, double yc, double zc)
        {
            // 先绕 Z 轴 roll，再绕 X 轴 pitch，最后绕 Y 轴 yaw
            double x1 = xc * cr - yc * sr, y1 = xc * sr + yc * cr, z1 = zc;
            double x2 = x1, y2 = y1 * cp + z1 * sp, z2 = -y1 * sp + z1 * cp;
            double x3 = x2 * cy + z2 * sy, y3 = y2, z3 = -x2 * sy + z2 * cy;
            // 最后翻转 Y 轴
            return new Vec3(x3, -y3, z3);
        }
        // Mapping each unit axis yields one column of the matrix.
        var px = Map(1, 0, 0); var py = Map(0, 1, 0); var pz = Map(0, 0, 1);
        _m00 = px.X; _m10 = px.Y; _m20 = px.Z;
        _m01 = py.X; _m11 = py.Y; _m21 = py.Z;
        _m02 = pz.X; _m12 = pz.Y; _m22 = pz.Z;
        _height = g.CameraHeight; _zShift = g.ZShift;
    }

    /// <summary>球坐标系内的方向 → 台面坐标系中同一方向的分量。</summary>
    public Vec3 RotateToField(Vec3 c)
        => new(_m00 * c.X + _m01 * c.Y + _m02 * c.Z, _m10 * c.X + _m11 * c.Y + _m12 * c.Z, _m20 * c.X + _m21 * c.Y + _m22 * c.Z);

    /// <summary>
    /// Multiplies by the transpose, which inverts RotateToField.
    /// </summary>
    public Vec3 RotateToCamera(Vec3 f)
        => new(_m00 * f.X + _m10 * f.Y + _m20 * f.Z, _m01 * f.X + _m11 * f.Y + _m21 * f.Z, _m02 * f.X + _m12 * f.Y + _m22 * f.Z);

    /// <summary>球坐标系内的点 → 台面坐标系的位置（摄像机光心是原点）。</summary>
    public Vec3 CameraToField(Vec3 c) => RotateToField(c) + new Vec3(0, _height, _zShift);
    /// <summary>
    /// Subtracts the offset before rotating, the reverse order of CameraToField, so the two
    /// round-trip.
    /// </summary>
    public Vec3 FieldToCamera(Vec3 f) => RotateToCamera(f - new Vec3(0, _height, _zShift));
}
