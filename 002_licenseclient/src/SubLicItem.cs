/*
 * Holds one SubLicItem record as three strings, Id, Usage and Status, set by the constructor in
 * that argument order and writable later through public setters.
 */
namespace license_client
{
    public class SubLicItem
    {
        public SubLicItem(string iId, string iUsage, string iStatus)
        {
            this.Id     = iId;
            this.Usage  = iUsage;
            this.Status = iStatus;
        }

        public string Id
        {
            get;
            set;
        }

        public string Usage
        {
            get;
            set;
        }

        public string Status
        {
            get;
            set;
        }
    }

}
