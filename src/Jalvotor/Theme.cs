/*
 * Two color themes, dark and light, fixed at values 0 and 1.
 */
namespace Jalvotor
{
    public enum Theme
    {
        Dark = 0,
        Light = 1
    }
}
