namespace TrackIt.Core.ServiceManagement
{
    /// <summary>
    /// Names of the product's services.
    /// </summary>
    public static class ServicesNames
    {
        public const string DirectoryImporterMonitor = "TrackIt.DirectoryImporterMonitor";
    }
}
