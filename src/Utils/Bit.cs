/*
 * Names true and false as On and Off for bit values.
 */
namespace AuroraDeviceCommon.Utils
{
    public static class Bit
    {
        public const bool Off = false;
        public const bool On = true;
    }
}
