/*
 * Values run from one to three, so a default zero value matches no member.
 */
namespace PAClientShared
{
    public enum OutOfCircleMessageType
    {
        CustomerCodeRequest = 1,
        StringMessage = 2,
        CustomerCodeDelivery = 3
    }
}
