namespace PAClientShared
{
    /// <summary>
    /// A circle host as handed out in NewFendaDorFoundEventArgs; FendaDorHost implements it.
    /// </summary>
    public interface IFendaDorHost
    {
    }
}
