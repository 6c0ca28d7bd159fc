using System;
using System.Numerics;
using Norvilin.Robobase.Geometry;

namespace Norvilin.Robobase.Component.Coordinate.DataType;

/// <summary>
/// 极坐标系上的一个点
/// 
/// 由 半径Radius（离极点的距离) 和 角度Theta（相对于极坐标极轴的角，顺时针增加)
/// </summary>
[Serializable]
public class PolarPoint : IEquatable<PolarPoint>
{
    /// <summary>
    /// 默认构造方法
    /// </summary>
    public PolarPoint()
    {
        Radius = 0;

        Theta = 0;
    }

    /// <summary>
    /// 含参构造方法
    /// </summary>
    /// <param name="radius">半径</param>
    /// <param name="theta">角度 [0-2π)</param>
    public PolarPoint(double radius,
        double theta)
    {
        Radius = radius;
        Theta = theta;
    }

    /// <summary>
    /// 半径
    ///
    /// 大于等于0
    /// </summary>
    public double Radius { get; set; }

    /// <summary>
    /// 角度
    ///
    /// [0 - 2PI)
    /// </summary>
    public double Theta { get; set; }

    /// <summary>
    /// 相等判断
    /// </summary>
    /// <param name="other">另一个极坐标系的点</param>
    /// <returns>比较结果</returns>
    public bool Equals(PolarPoint other)
    {
        if (other is null) return false;
        // Both fields compare within 1e-6. GetHashCode uses exact values, so two equal points can
        // still hash differently.
        return MathExtend.NearlyEqual(this.Radius, other.Radius, 0.000001) &&
               MathExtend.NearlyEqual(this.Theta, other.Theta, 0.000001);
    }

    /// <summary>
    /// 转换成直角坐标系
    /// </summary>
    public Vector2 ToCartesian()
    {
        var x = this.Radius * Math.Cos(this.Theta);
        var y = this.Radius * Math.Sin(this.Theta);
        return new Vector2(Convert.ToSingle(x), Convert.ToSingle(y));
    }

    /// <summary>
    /// 等于操作符
    /// </summary>
    /// <param name="left">左值</param>
    /// <param name="right">右值</param>
    /// <returns>是否相等</returns>
    public static bool operator ==(PolarPoint left,
        PolarPoint right)
    {
        // A null left side is equal only when the right side is null too.
        return left is null ? right is null : left.Equals(right);
    }

    /// <summary>
    /// 不等于操作符
    /// </summary>
    /// <param name="left">左值</param>
    /// <param name="right">右值</param>
    /// <returns>是否不相等</returns>
    public static bool operator !=(PolarPoint left,
        PolarPoint right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Gets the hash code.
    /// </summary>
    /// <returns>Return the hash code.</returns>
    public override int GetHashCode()
    {
        // This is the standard 17/31 combine. Unchecked lets the multiplication wrap instead of
        // throwing.
        unchecked
        {
            var result = 17;
            result = result * 31 + Radius.GetHashCode();
            result = result * 31 + Theta.GetHashCode();
            return result;
        }
    }

    /// <summary>
    /// 格式化成字符串
    /// </summary>
    public override string ToString()
    {
        return string.Format("Polar: [Radius: {0}, Theta: {1} rad]", Radius, Theta);
    }
}
