/*
 * License state for one product: expired and licensed flags plus a seat count.
 */
namespace PowerShellUniversal
{
    public class ProductLicenseStatus
    {
        public string Product { get; set; }
        public bool Expired { get; set; }
        public bool Licensed { get; set; }
        public int Seats { get; set; }
    }
}
