/*
 * Connects the host's release-script interface to AlfrescoSettings, which holds all of the export
 * logic. Each host call wraps its Kofax.Eclipse.Base arguments in the Cb* adapter types and
 * forwards them to m_Settings. DeserializeSettings is the only place m_Settings is assigned, so it
 * must run before SerializeSettings, CustomizeSettings, Setup and the release calls. Only
 * multi-page release is served: the page-level members and the overloads without licence data
 * throw. ProductInfos returns identity and file lists for ICbProductInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using GALRANIA.Common;
using GALRANIA.Interfaces;
using CB_Alfresco_Lib;
using CB_ProductInfo;
using Kofax.Eclipse.Base;

namespace CB_Alfresco
{
  public class ExportConnector : IReleaseScript2, ICbProductInfo
  {
    /// <summary>
    /// Created by DeserializeSettings and then shared by every later call, from CustomizeSettings
    /// through StartRelease, StartBatch, Release, EndBatch and EndRelease.
    /// </summary>
    private AlfrescoSettings m_Settings;

#region IReleaseScript2 Members

    public Guid Id
    {
      get
      {
        // The value comes from the GuidAttribute on the assembly that defines the runtime type, so
        // every instance reports the same Id.
        return new Guid(((GuidAttribute)Attribute.GetCustomAttribute(Assembly.GetAssembly(GetType()), typeof(GuidAttribute), false)).Value);
      }
    }

    public string Name
    {
      // A new AlfrescoSettings is built only to read its Label, so Name works even before
      // DeserializeSettings has set m_Settings.
      get { return new AlfrescoSettings().Label; }
    }

    public string Description
    {
      get { return AlfrescoSettings.ConnectorDescription; }
    }

    public ReleaseMode WorkingMode
    {
      get { return ReleaseMode.RELMODE_MULTI_PAGE; }
    }

    public bool IsSupported(ReleaseMode mode)
    {
      // Returns true only for RELMODE_MULTI_PAGE, the value that WorkingMode reports.
      return mode == WorkingMode;
    }

    public void DeserializeSettings(Stream input)
    {
      m_Settings = AlfrescoSettings.Deserialize(input);
    }

    public void SerializeSettings(Stream output)
    {
      m_Settings.Serialize(output);
    }

    public void CustomizeSettings(IList<IExporter> exporters, IJob job, IApplication licenseData)
    {
      m_Settings.CustomizeSettings(CbExporter.Exporters(exporters), new CbJob(job), new CbApplication(licenseData));
    }

    public void Setup(IList<IExporter> exporters, IJob job, IDictionary<string, string> releaseData, IApplication licenseData)
    {
      // The connector's own assembly version is passed first, followed by the wrapped exporters,
      // job and licence data.
      m_Settings.Setup(Utilities.GetAssemblyVersion(GetType()), CbExporter.Exporters(exporters), new CbJob(job), releaseData, new CbApplication(licenseData));
    }

    public object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData, IApplication licenseData)
    {
      return m_Settings.StartRelease(CbExporter.Exporters(exporters), CbIndexField.IndexFields(indexFields), releaseData, new CbApplication(licenseData));
    }

    public object StartBatch(IBatch batch)
    {
      return m_Settings.StartBatch(new CbBatch(batch));
    }

    public void Release(IDocument document)
    {
      m_Settings.Release(new CbDocument(document));
    }

    public void EndBatch(IBatch batch, object handle, ReleaseResult result)
    {
      // ReleaseResult becomes a bool here: RELEASE_OK gives true and any other result gives false.
      // The batch and handle arguments are not passed on.
      m_Settings.EndBatch(result == ReleaseResult.RELEASE_OK);
    }

    public void EndRelease(object handle, ReleaseResult result)
    {
      m_Settings.EndRelease(result == ReleaseResult.RELEASE_OK);
    }

    public object StartDocument(IDocument doc)
    {
      // This member and the next two are page-level calls. The connector works only in multi-page
      // mode, so the host should use Release(IDocument) instead, and each of these throws with the
      // connector name.
      throw new Exception("Multi-page connector is called like a single-page one: " + Name);
    }

    public void Release(IPage page)
    {
      throw new Exception("Multi-page connector is called like a single-page one: " + Name);
    }

    public void EndDocument(IDocument doc, object handle, ReleaseResult result)
    {
      throw new Exception("Multi-page connector is called like a single-page one: " + Name);
    }

    public void Setup(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData)
    {
      // This overload and the next have no IApplication argument. Only the overloads that take
      // licence data are forwarded.
      throw new Exception("Obsolete method is called: Setup() v1.0");
    }

    public object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData)
    {
      throw new Exception("Obsolete method is called: StartRelease() v1.0");
    }

#endregion

#region ICbProductInfo Members

    public IDictionary<string, string[]> ProductInfos(IDictionary<string, string[]> parameters)
    {
      IDictionary<string, string[]> infos = new Dictionary<string, string[]>();
      // The parameters argument is not read, and a new dictionary is built on each call. The Name
      // entry and the Label entry give the same value, because Name also reads a fresh
      // AlfrescoSettings Label. The version is the assembly version of this connector.
      infos.Add("GALRANIA.Id", new [] { "0", Id.ToString(), Name, new AlfrescoSettings().Label,
                 Assembly.GetAssembly(GetType()).GetName().Version.ToString(), "Kofax Express,Export Connectors", "Kofax Express,3.2" });
      infos.Add("GALRANIA.Exp.Bin", new [] { "CB_Alfresco_Ext.exe", "CB_Alfresco_Lib.dll" });
      infos.Add("GALRANIA.Exp.Bin.DelIfLast", new [] { "CB_ProductInfo.dll" });
      return infos;
    }

#endregion
  }
}
