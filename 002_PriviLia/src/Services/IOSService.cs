/*
 * Declares one platform query reporting whether the device is rooted.
 */
namespace PriviLia.Services
{
    public interface IOSService
    {
        bool IsRooted();
    }
}
