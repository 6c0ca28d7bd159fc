/*
 * Builds Mk12Data frames for the chassis, camera-motion and camera-target roles, each setting only
 * its own channels and leaving the rest at their defaults (0 for analog channels, -1 for
 * switches).
 */
namespace Norvilin.Robobase.Component.Driver.Joystick.Mk12.DataType {
    public static class Mk12Factory {
        /**
         * @return 底盘控制数据
         */
        public static Mk12Data MakeChassis(double vertical, double horizon, int speedLevel, bool emerge, bool right) {
            var data = new Mk12Data();

            data.LeftY = vertical;
            data.RightX = horizon;
            data.SB = speedLevel;
            // Exactly one of S1 and S2 becomes 1; the other stays at -1.
            if (emerge) {
                data.S1 = 1; //急停按钮被按下
            }
            else {
                data.S2 = 1; //急停按钮未被按下
            }

            data.SA = right ? 1 : 0;

            return data;
        }

        /**
         * @return 视觉平台运动控制数据
         */
        public static Mk12Data MakeCameraMotion(double heading, double pitch, bool backCenter) {
            // Camera motion uses LD2 and RD2, while target tracking below uses LD1 and RD1, the
            // channels that GetCameraHeading and GetCameraPitch read.
            return new Mk12Data {
                LD2 = heading,
                RD2 = pitch,
                SD = backCenter ? 1 : 0,
            };
        }

        /**
         * @return 视觉平台目标追踪控制数据
         */
        public static Mk12Data MakeCameraTarget(double heading, double pitch, bool backCenter) {
            return new Mk12Data {
                LD1 = heading,
                RD1 = pitch,
                SD = backCenter ? 1 : 0,
            };
        }
    }
}
