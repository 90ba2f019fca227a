/*
 * Holds a single scope ID string in a settable property.
 */
namespace PAClientShared
{
    public class SimpleScopeIds
    {
        public string ScopeId { get; set; }
    }
}
