/*
 * Lets shared code ask the platform for input idle time and thread.
 */
namespace MessagesPCL
{
    public interface IDeviceDependant
    {
        uint SecondsSinceLastInput();
        bool IsMainThread();
    }
}
