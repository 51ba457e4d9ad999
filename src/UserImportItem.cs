/*
 * Represents a directory entry to import as a user, with its item type fixed to User and a license
 * allocation taken either from the caller or set to SelfService when it is built from another
 * item.
 */
namespace TrackIt.Core.DirectoryImporter
{
    public class UserImportItem : ImportItem
    {
        public UserImportItem(DirectoryObjectClass objectClass, string name, string path, LicenseAllocationType licenseAllocation)
            : base(objectClass, name, path)
        {
            LicenseAllocation = licenseAllocation;
        }

        public UserImportItem(ImportItem item)
            : base(item.ObjectClass, item.Name, item.FullPath)
        {
            LicenseAllocation = LicenseAllocationType.SelfService;
        }

        public override ItemType ItemType
        {
            get { return ItemType.User; }
        }

        public override string ToString()
        {
            return string.Format("{0}, LicenseAllocation: {1}", base.ToString(), LicenseAllocation);
        }
    }
}
