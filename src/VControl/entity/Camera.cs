/*
 * Exposes to COM a device id whose backing field is static, so every Camera instance shares one
 * value.
 */
namespace VControl.entity
{
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]//使这个类对 COM 可见。
    class Camera
    {
        public static string camDeviceId;

        public string CamDeviceId
        {
            get
            {
                return camDeviceId;
            }

            set
            {
                camDeviceId = value;
            }
        }
    }
}
