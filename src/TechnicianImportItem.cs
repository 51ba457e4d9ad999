/*
 * Represents a directory entry to import as a technician, with its item type fixed to Technician
 * and a license allocation taken either from the caller or set to Named when it is built from
 * another item.
 */
namespace TrackIt.Core.DirectoryImporter
{
    public class TechnicianImportItem : ImportItem
    {
        public TechnicianImportItem(DirectoryObjectClass objectClass, string name, string path, LicenseAllocationType licenseAllocation)
            : base(objectClass, name, path)
        {
            LicenseAllocation = licenseAllocation;
        }

        public TechnicianImportItem(ImportItem item)
            : base(item.ObjectClass, item.Name, item.FullPath)
        {
            LicenseAllocation = LicenseAllocationType.Named;
        }

        public override ItemType ItemType
        {
            get { return ItemType.Technician; }
        }

        public override string ToString()
        {
            return string.Format("{0}, LicenseAllocation: {1}", base.ToString(), LicenseAllocation);
        }
    }
}
