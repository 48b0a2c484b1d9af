namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// Receives SQL text and returns the text to use in its place.
    /// </summary>
    public delegate string SqlModifyCallback(string sql);

    /// <summary>
    /// Describes what happens to an import file once it has been processed.
    /// </summary>
    public enum ImportDoneMethod { Delete, DoneFile, ChangeExtension };
}
