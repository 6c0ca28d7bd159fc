using System;

namespace Norvilin.Robobase.Component.Driver.Logitech
{
    /// <summary>
    /// 操纵杆具体的按键
    /// </summary>
    public enum G29ButtonEnum : byte
    {
        /// <summary>
        /// 绿色按键 - X-Like 按键
        /// </summary>
        Cross = 0,
        /// <summary>
        /// 蓝色按键 - 正方形按键
        /// </summary>
        Square = 1,
        /// <summary>
        /// 红色
        /// </summary>
        Circle = 2,
        /// <summary>
        /// 黄色
        /// </summary>
        Triangle = 3,
        /// <summary>
        /// R1
        /// </summary>
        R1 = 4,
        /// <summary>
        /// L1
        /// </summary>
        L1 = 5,
        /// <summary>
        /// R2
        /// </summary>
        R2 = 6,
        /// <summary>
        /// L2
        /// </summary>
        L2 = 7,
        /// <summary>
        /// Share
        /// </summary>
        Share = 8,
        /// <summary>
        /// Options
        /// </summary>
        Options = 9,
        /// <summary>
        /// R3
        /// </summary>
        R3 = 10,
        /// <summary>
        /// L3
        /// </summary>
        L3 = 11,
        /// <summary>
        /// '+' 按键
        /// </summary>
        Plus = 19,
        /// <summary>
        /// '-' 按键
        /// </summary>
        Minus = 20,
        /// <summary>
        /// 红色旋钮，顺时针旋转
        /// </summary>
        RedKnobClockwise = 21,
        /// <summary>
        /// 红色旋钮，逆时针旋转
        /// </summary>
        RedKnobCounterclockwise = 22,
        /// <summary>
        /// Enter
        /// </summary>
        Enter = 23,
        /// <summary>
        /// Icon
        /// </summary>
        Icon = 24
    }

    /// <summary>
    /// 十字键可选的状态
    /// </summary>
    [Flags]
    public enum G29HatEnum : byte
    {
        /// <summary>
        /// Zero is no direction and is also the default hat value in G29Const.
        /// </summary>
        Off = 0,
        /// <summary>
        /// Each single direction owns one bit, so a value can be tested with a mask.
        /// </summary>
        Up = 1,
        Right = 2,
        Down = 4,
        Left = 8,
        /// <summary>
        /// Diagonals are bitwise ORs of two directions: RightUp 3 = Right 2 | Up 1, LeftDown 12 =
        /// Left 8 | Down 4.
        /// </summary>
        RightUp = 3,
        RightDown = 6,
        LeftUp = 9,
        LeftDown = 12
    }
}
