/*
 * Exposes a host application's part number, serial number and license level as strings.
 */
namespace GALRANIA.Interfaces {
   public interface ICbApplication {
      string PartNumber { get; }
      string SerialNumber { get; }
      string LicenseLevel { get; }
   }
}
