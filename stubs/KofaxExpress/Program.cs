// Stand-in for the capture host program: drives the export connector's setup and release over a
// folder batch (see FolderBatch.cs), offering one exporter (PdfExporter.cs).
using System;
using System.Collections.Generic;
using System.IO;
using Kofax.Eclipse.Base;

namespace KofaxExpress
{
  internal class License : IApplication
  {
    public string PartNumber => Environment.GetEnvironmentVariable("KE_PARTNUMBER") ?? "";
    public string SerialNumber => Environment.GetEnvironmentVariable("KE_SERIAL") ?? "";
    public string LicenseLevel => Environment.GetEnvironmentVariable("KE_LEVEL") ?? "";
  }

  internal static class Program
  {
    [STAThread]
    private static int Main(string[] args)
    {
      if (args.Length != 3 || args[0] != "setup" && args[0] != "release")
      {
        Console.WriteLine("usage: KofaxExpress.exe setup|release <settings-file> <batch-folder>");
        return 2;
      }
      var connector = new CB_Alfresco.ExportConnector();
      var exporters = new List<IExporter> { new PdfExporter() };
      var batch = new FolderBatch(args[2]);
      var releaseData = new Dictionary<string, string>();
      var license = new License();
      connector.DeserializeSettings(new MemoryStream(File.Exists(args[1]) ? File.ReadAllBytes(args[1]) : new byte[0]));
      if (args[0] == "setup")
      {
        connector.Setup(exporters, batch, releaseData, license);
        using (var output = File.Create(args[1]))
          connector.SerializeSettings(output);
        return 0;
      }
      object release = null, handle = null;
      if (!Run("StartRelease", () => release = connector.StartRelease(exporters, batch.IndexFields, releaseData, license)))
        return 1;
      var ok = Run("StartBatch", () => handle = connector.StartBatch(batch));
      if (ok)
      {
        for (var number = 1; number <= batch.DocumentCount; number++)
        {
          var document = batch.GetDocument(number);
          ok &= Run("Document " + number, () => connector.Release(document));
        }
        var result = ok ? ReleaseResult.RELEASE_OK : ReleaseResult.RELEASE_FAILED;
        ok &= Run("EndBatch", () => connector.EndBatch(batch, handle, result));
      }
      var endResult = ok ? ReleaseResult.RELEASE_OK : ReleaseResult.RELEASE_FAILED;
      ok &= Run("EndRelease", () => connector.EndRelease(release, endResult));
      return ok ? 0 : 1;
    }

    private static bool Run(string step, Action action)
    {
      try
      {
        action();
        Console.WriteLine(step + ": OK");
        return true;
      }
      catch (Exception e)
      {
        Console.WriteLine(step + ": FAILED: " + e.Message);
        return false;
      }
    }
  }
}
