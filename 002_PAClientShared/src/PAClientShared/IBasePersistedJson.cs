namespace PAClientShared
{
    /// <summary>
    /// A settings object kept as a JSON file; BasePersistedJson loads and saves it.
    /// </summary>
    public interface IBasePersistedJson
    {
        string GetJsonFilePath();

        void SetJsonFilePath(string path);

        bool Save();
    }
}
