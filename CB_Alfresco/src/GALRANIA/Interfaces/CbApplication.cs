/*
 * Read-only adapter that exposes the licence fields of an IApplication as ICbApplication, reading
 * the wrapped object on every access.
 */
using Kofax.Eclipse.Base;

namespace GALRANIA.Interfaces
{
  internal class CbApplication: ICbApplication
  {
    private readonly IApplication m_Application;

    public string PartNumber { get { return m_Application.PartNumber; } }
    public string SerialNumber { get { return m_Application.SerialNumber; } }
    public string LicenseLevel { get { return m_Application.LicenseLevel; } }

    #region Interface Methods

    internal CbApplication(IApplication application)
    {
      m_Application = application;
    }

    #endregion
  }
}
