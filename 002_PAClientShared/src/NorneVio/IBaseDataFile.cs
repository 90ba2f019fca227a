namespace NorneVio
{
    /// <summary>
    /// A JSON data file on disk; BaseDataFile.LoadFromDisk sets its path after loading, since the
    /// path itself is not saved in the file.
    /// </summary>
    public interface IBaseDataFile
    {
        void SetLocalPath(string path);
    }
}
