/*
 * Declares a byte-array pair: Protect, and Unprotect for data it produced.
 */
namespace MessagesPCL
{
    public interface IProtectData
    {
        byte[] Protect(byte[] toProtect);
        byte[] Unprotect(byte[] encrypted);
    }
}
