/*
 * End-to-end release tests that run a host executable as a child process against the server from
 * AlfrescoServerFixture. The tests use the fixture's Port for the URL and its Data folder to
 * inspect stored files. Each test instance gets its own temporary work folder, which Dispose
 * deletes. Batch writes image pages and an index.txt per document into that folder. Settings
 * builds a version-101 record with overridable entries, and Release writes the record to a file
 * and passes both paths to the host. The last test drives the connector in-process to show how
 * CustomizeSettings changes what Release does after StartRelease.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using GALRANIA.Common;
using Kofax.Eclipse.Base;
using Xunit;

namespace CB_Alfresco.Tests
{
  public class ReleaseTests : IClassFixture<AlfrescoServerFixture>, IDisposable
  {
    private readonly AlfrescoServerFixture m_Server;
    /// <summary>
    /// The "N" Guid format gives 32 hex digits without hyphens, so every instance has a folder of
    /// its own.
    /// </summary>
    private readonly string m_Work = Path.Combine(Path.GetTempPath(), "release" + Guid.NewGuid().ToString("N"));

    public ReleaseTests(AlfrescoServerFixture server)
    {
      m_Server = server;
    }

    public void Dispose()
    {
      if (Directory.Exists(m_Work))
        Directory.Delete(m_Work, true);
    }

    /// <summary>
    /// The record holds a mapping count of 2 followed by two field/label pairs. Customer is
    /// overridable, and the demo:invoiceDate/Date pair is fixed. The repository "Shared/Out" nests
    /// the output under Shared/Out/&lt;batch name&gt;.
    /// </summary>
    private string[] Settings(string repository = "Shared/Out", string documentName = "<BatchName>\"/\"<DocNumberWithZero[8]>", string fileType = "2b1f36cb-d295-45c4-85cb-11d743dfdbe4",
      string contentType = "Invoice (D:demo:invoice)", string customerField = "demo:customer", string customerLabel = "Customer")
    {
      return new[] { "101", "http://localhost:" + m_Server.Port + "/alfresco", "True", "admin", "YWRtaW4=", "0", "8", "False", "4096", "30", "False", "False", fileType,
        repository, documentName, "Title", contentType, "1", "P:cm:titled", "2", customerField, customerLabel, "demo:invoiceDate", "Date", "DD.MM.YYYY" };
    }

    /// <summary>
    /// Each document gets two 200x100 white PNG pages and index lines. The Date for document n is
    /// "0n.03.2024", which matches the DD.MM.YYYY format in Settings, so document 1 carries
    /// "01.03.2024".
    /// </summary>
    private string Batch(string name, int documents)
    {
      var batch = Path.Combine(m_Work, name);
      for (var document = 1; document <= documents; document++)
      {
        var folder = Directory.CreateDirectory(Path.Combine(batch, "doc" + document)).FullName;
        for (var page = 1; page <= 2; page++)
          using (var image = new Bitmap(200, 100))
          {
            using (var graphics = Graphics.FromImage(image))
              graphics.Clear(Color.White);
            image.Save(Path.Combine(folder, "p" + page + ".png"));
          }
        File.WriteAllLines(Path.Combine(folder, "index.txt"), new[] { "Customer=ACME " + document, "Title=Doc " + document, "Date=0" + document + ".03.2024" });
      }
      return batch;
    }

    /// <summary>
    /// Runs the host stand-in's release as a user does and returns what it printed.
    /// </summary>
    private string Release(string[] settings, string batch, int exitCode)
    {
      // A fresh Guid file name keeps repeated Release calls within one test from overwriting each
      // other's settings.
      var settingsFile = Path.Combine(m_Work, Guid.NewGuid() + ".cfg");
      using (var stream = File.Create(settingsFile))
      using (var writer = new Serializer(stream))
        foreach (var line in settings)
          writer.Write(line);
      // CodeBase is a URI, so LocalPath turns it into a file path. The executable is then resolved
      // four folders above the test assembly.
      var exe = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath), "../../../../stubs/KofaxExpress/bin/Debug/KofaxExpress.exe"));
      var start = new ProcessStartInfo("mono", string.Format("\"{0}\" release \"{1}\" \"{2}\"", exe, settingsFile, batch)) { UseShellExecute = false, RedirectStandardOutput = true };
      start.EnvironmentVariables["MONO_IOMAP"] = "all";
      using (var host = Process.Start(start))
      {
        // Reading all output before WaitForExit keeps the child from blocking on a full output
        // pipe.
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // The printed output serves as the assertion message, so an unexpected exit code shows
        // what the host reported.
        Assert.True(exitCode == host.ExitCode, output);
        return output;
      }
    }

    [Fact]
    public void ReleaseUploadsEachDocument()
    {
      var output = Release(Settings(), Batch("Batch1", 2), 0);
      Assert.Contains("Document 2: OK", output);
      for (var document = 1; document <= 2; document++)
      {
        // The document name pattern <BatchName>"/"<DocNumberWithZero[8]> puts document 1 at
        // Batch1/00000001.pdf. Its properties go to a ".00000001.pdf.xml" file beside it.
        var folder = Path.Combine(m_Server.Data, "Shared", "Out", "Batch1");
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(folder, "0000000" + document + ".pdf")).Substring(0, 4));
        var properties = File.ReadAllText(Path.Combine(folder, ".0000000" + document + ".pdf.xml"));
        // The index date "01.03.2024" of document 1 must arrive as 2024-03-01T00:00:00.
        foreach (var value in new[] { "D:demo:invoice", "P:cm:titled", "Doc " + document, "ACME " + document, "2024-03-0" + document + "T00:00:00" })
          Assert.Contains(value, properties);
      }
      // After the release, the connector's working folder under the temp path must be gone.
      Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), @"DorreNia\Express\ExportConnectors\Alfresco")));
    }

    [Fact]
    public void ReleaseChecksStopWithTheirMessage()
    {
      var batch = Batch("Checked", 1);
      // Each broken setting stops the release at StartRelease with exit code 1. The pattern
      // "<Nope>" passes those checks and fails only per document.
      Assert.Contains("StartRelease: FAILED: No repository selected in the export setup dialog box.", Release(Settings(repository: ""), batch, 1));
      Assert.Contains("StartRelease: FAILED: No document name defined in the export setup dialog box.", Release(Settings(documentName: ""), batch, 1));
      Assert.Contains("StartRelease: FAILED: Cannot find file type converter.", Release(Settings(fileType: Guid.Empty.ToString()), batch, 1));
      Assert.Contains("StartRelease: FAILED: Content type 'Nope (D:nope)', as defined in the setup dialog box, does not exist.", Release(Settings(contentType: "Nope (D:nope)"), batch, 1));
      Assert.Contains("StartRelease: FAILED: Invalid 'Index Fields' mapping.", Release(Settings(customerField: "demo:nope"), batch, 1));
      Assert.Contains("StartRelease: FAILED: Express index field 'Missing', as defined in the export setup dialog box, does not exist.", Release(Settings(customerLabel: "Missing"), batch, 1));
      Assert.Contains("Document 1: FAILED: Invalid document name.", Release(Settings(documentName: "<Nope>"), batch, 1));
      // None of these runs may create the batch folder on the server.
      Assert.False(Directory.Exists(Path.Combine(m_Server.Data, "Shared", "Out", "Checked")));
    }

    [Fact]
    public void DemoModeRefusesLargeBatchesAndStampsPages()
    {
      // Eleven documents exceed the limit of 10 in the message, so the batch is refused at
      // StartBatch before anything is uploaded.
      Assert.Contains("StartBatch: FAILED: You are currently running in demonstration mode, only batches containing up to 10 documents or a total of 100 images can be exported.", Release(Settings(), Batch("Large", 11), 1));
      Assert.False(Directory.Exists(Path.Combine(m_Server.Data, "Shared", "Out", "Large")));

      // Stamp needs an open TempDirectory to write into, and the finally block closes it whether
      // or not the assertion holds.
      TempDirectory.Open("AlfrescoStampTest", 10);
      try
      {
        // Stamp returns the path of a stamped copy of a white page. At least one pixel in row 50
        // must be strongly red (R above 200, G below 100).
        using (var stamped = new Bitmap(File.OpenRead(StampedDocument.Stamp(Path.Combine(m_Work, "Large", "doc1", "p1.png")))))
          Assert.Contains(Enumerable.Range(0, 200).Select(x => stamped.GetPixel(x, 50)), pixel => pixel.R > 200 && pixel.G < 100);
      }
      finally
      {
        TempDirectory.Close();
      }
    }

    /// <summary>
    /// Its Id equals the file-type entry in Settings, so StartRelease finds it as the converter.
    /// Convert writes nothing.
    /// </summary>
    private class Exporter : IExporter, IDocumentOutputConverter
    {
      public Guid Id { get { return new Guid("2b1f36cb-d295-45c4-85cb-11d743dfdbe4"); } }
      public string Name { get { return "PDF"; } }
      public string Description { get { return Name; } }
      public string DefaultExtension { get { return "pdf"; } }
      public bool IsCustomizable { get { return false; } }
      public void DeserializeSettings(Stream input) { }
      public void SerializeSettings(Stream output) { }
      public void Setup(IDictionary<string, string> releaseData) { }
      public void Convert(IDocument document, string outputFileName) { }
    }

    private class Field : IIndexField
    {
      public Guid Id { get; set; }
      public string Label { get; set; }
    }

    private class License : IApplication
    {
      public string PartNumber { get { return ""; } }
      public string SerialNumber { get { return ""; } }
      public string LicenseLevel { get { return ""; } }
    }

    [Fact]
    public void CustomizeSettingsDropsTheConverter()
    {
      var connector = ExportConnectorTests.Load(writer => { foreach (var line in Settings()) writer.Write(line); });
      var fields = new IIndexField[] { new Field { Label = "Customer" }, new Field { Label = "Date" } };
      // The labels Customer and Date match the mapped labels in Settings, so StartRelease passes.
      // Release of a null document then stops at the document-name check.
      connector.StartRelease(new List<IExporter> { new Exporter() }, fields, new Dictionary<string, string>(), new License());
      Assert.Equal("Invalid document name.", Assert.Throws<Exception>(() => connector.Release((IDocument)null)).Message);
      // After CustomizeSettings with an empty exporter list, the same call fails with
      // NullReferenceException instead of the name check.
      connector.CustomizeSettings(new List<IExporter>(), null, null);
      Assert.Throws<NullReferenceException>(() => connector.Release((IDocument)null));
      connector.EndRelease(null, ReleaseResult.RELEASE_OK);
    }
  }
}
