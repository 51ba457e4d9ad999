namespace TrackIt.Core.BOM.SystemLog
{
    /// <summary>
    /// The part of the product a system log entry comes from.
    /// </summary>
    public enum Context
    {
        BusinessLogic,
        GenericError,
        LDAPSource,
        DirectoryImporter,
        Configuration
    }

    /// <summary>
    /// The kind of a system log entry.
    /// </summary>
    public enum EventType
    {
        Error,
        Information,
        Modified
    }
}
