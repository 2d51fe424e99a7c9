/*
 * Maps a numeric sound code to the name of a car sound, as an extension on int. Codes 1 to 11 each
 * return their own name, while code 1 and every other value, such as 0, -3 or 12, give "lap".
 */
namespace Evvilio.Utils;

public static class CarSoundUtil
{
    public static string ParseSound(this int sound)
    {
        switch (sound)
        {
            case 1:
                return "lap";
            case 2:
                return "retro";
            case 3:
                return "teleport";
            case 4:
                return "coin";
            case 5:
                return "pasopormeta";
            case 6:
                return "gt2Horn";
            case 7:
                return "gt3Horn";
            case 8:
                return "doubleHorn";
            case 9:
                return "clownHorn";
            case 10:
                return "cocheChoqueHorn";
            case 11:
                return "cucarachaHorn";

            default:
                return "lap";
        }
    }
}
