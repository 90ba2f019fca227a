namespace PAClientShared
{
    /// <summary>
    /// Marks settings that carry an ACL (circle and topic settings).
    /// </summary>
    public interface ISecurable
    {
    }
}
