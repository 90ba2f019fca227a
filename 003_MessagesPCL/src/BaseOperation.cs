/*
 * Stores the call kind as a plain int in OperationID; Operation casts that int to and from
 * ServiceCallID, and the constructor sets it.
 */
namespace MessagesPCL
{
    public class BaseOperation
    {
        public int OperationID;

        public ServiceCallID Operation
        {
            get
            {
                return (ServiceCallID)OperationID;
            }
            set
            {
                OperationID = (int)value;
            }
        }

        public BaseOperation(ServiceCallID id)
        {
            Operation = id;
        }
    }
}
