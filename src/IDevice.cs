/*
 * Declares a platform contract returning a device identifier as a string.
 */
namespace DrariRix
{
    public interface IDevice
    {
        string GetIdentifier();
    }
}
