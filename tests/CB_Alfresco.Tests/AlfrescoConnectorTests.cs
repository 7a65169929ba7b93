namespace CB_Alfresco.Tests {
   using CB_Alfresco_Lib;
   using CB_Alfresco_Lib.Alfresco;
   using System;
   using System.Collections.Generic;
   using System.Diagnostics;
   using System.IO;
   using System.Linq;
   using System.Net;
   using System.Net.Sockets;
   using System.Text.RegularExpressions;
   using System.Xml;
   using Xunit;

   /// <summary>
   /// Runs the server stand-in on a free port over a temporary data folder holding "Shared".
   /// </summary>
   public class AlfrescoServerFixture : IDisposable {
      /// <summary>
      /// The GUID in "N" form makes the folder name unique for each fixture. The server keeps its
      /// content here, so the tests check uploads by reading these files directly.
      /// </summary>
      internal readonly string Data = Path.Combine(Path.GetTempPath(), "alfdata" + Guid.NewGuid().ToString("N"));
      internal readonly int Port;
      readonly Process m_Server;

      public AlfrescoServerFixture() {
         Directory.CreateDirectory(Path.Combine(Data, "Shared"));
         // Binding port 0 on loopback makes the OS pick a free port. The listener is stopped again
         // so that the server can take that port.
         TcpListener free = new TcpListener(IPAddress.Loopback, 0);
         free.Start();
         Port = ((IPEndPoint)free.LocalEndpoint).Port;
         free.Stop();
         string exe = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(AlfrescoServerFixture).Assembly.CodeBase).LocalPath), "../../../../stubs/AlfrescoServer/bin/Debug/AlfrescoServer.exe"));
         // These credentials match both the defaults in Open and the "admin:admin" that Properties
         // sends. UseShellExecute must be false in .NET for standard output to be redirected,
         // which the wait loop below needs.
         ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --user admin:admin --data \"{2}\"", exe, Port, Data)) { UseShellExecute = false, RedirectStandardOutput = true };
         // This environment variable asks Mono to map file paths case-insensitively.
         start.EnvironmentVariables["MONO_IOMAP"] = "all";
         m_Server = Process.Start(start);
         string line;
         // The loop reads until the server prints a line starting with "Listening". If the process
         // exits first, ReadLine returns null and the loop ends, so the assertion fails the
         // fixture instead of letting the tests try to connect to nothing.
         while ((line = m_Server.StandardOutput.ReadLine()) != null && !line.StartsWith("Listening")) { }
         Assert.NotNull(line);
      }

      public void Dispose() {
         // The test waits for the killed process to exit before the data folder is deleted.
         m_Server.Kill();
         m_Server.WaitForExit();
         Directory.Delete(Data, true);
      }
   }

   public class AlfrescoConnectorTests : IClassFixture<AlfrescoServerFixture> {
      readonly AlfrescoServerFixture m_Server;
      /// <summary>
      /// xUnit constructs this class once per test, so no connector state carries from one test to
      /// the next, while the server fixture does.
      /// </summary>
      readonly AlfrescoConnector m_Connector = new AlfrescoConnector();

      public AlfrescoConnectorTests(AlfrescoServerFixture server) {
         m_Server = server;
      }

      Uri Url { get { return new Uri("http://localhost:" + m_Server.Port + "/alfresco"); } }

      /// <summary>
      /// The defaults give ticket mode, the right password and an empty log path; CallsAreLogged
      /// passes a real folder.
      /// </summary>
      void Open(AuthorizationMode mode = AuthorizationMode.Ticket, string password = "admin", string log = "") {
         m_Connector.Open(log, Url, "admin", password, mode, TlsVersion.TLS12, 30);
      }

      /// <summary>
      /// The properties of the object at that path, read through the protocol.
      /// </summary>
      Dictionary<string, string> Properties(string path) {
         XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
         ns.AddNamespace("cmis", "http://docs.oasis-open.org/ns/cmis/core/200908/");
         ns.AddNamespace("cmisra", "http://docs.oasis-open.org/ns/cmis/restatom/200908/");
         // The URI template of type objectbypath is looked up in the service document instead of
         // building the object URL by hand.
         string template = HttpWrapper.Get(Url + "/api/-default-/public/cmis/versions/1.1/atom", "admin:admin", TlsVersion.TLS12)
            .SelectSingleNode("//cmisra:uritemplate[cmisra:type='objectbypath']/cmisra:template", ns).InnerText;
         // The escaped path fills {path}, and the regex then removes every other {…} placeholder
         // left in the template, so optional parameters end up empty.
         XmlDocument entry = HttpWrapper.Get(Regex.Replace(template.Replace("{path}", Uri.EscapeDataString(path)), "\\{[^}]*\\}", ""), "admin:admin", TlsVersion.TLS12);
         // Each property is keyed by its propertyDefinitionId, and multiple values are joined with
         // commas. ToDictionary throws if an id appears twice.
         return entry.SelectNodes("//cmis:properties/*", ns).Cast<XmlElement>().ToDictionary(p => p.GetAttribute("propertyDefinitionId"), p => string.Join(",", p.SelectNodes("cmis:value", ns).Cast<XmlNode>().Select(v => v.InnerText)));
      }

      string Upload(string documentName, string contentTypeId, Dictionary<string, string> fields, bool noChunk = false, bool checkOut = false) {
         string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
         byte[] content = new byte[10000];
         // The seed 1 makes every upload carry the same 10000 bytes.
         new Random(1).NextBytes(content);
         File.WriteAllBytes(file, content);
         try {
            m_Connector.UploadFile(file, m_Connector.GetContentType(contentTypeId), m_Connector.GetAspects(new[] { "P:cm:titled" }), documentName, "application/pdf", "A description", fields, "DD.MM.YYYY", noChunk, 1000, checkOut);
         } finally {
            File.Delete(file);
         }
         // The server stores the upload under its data folder at the document name plus ".pdf".
         // For example, "Shared/Out/Doc" becomes Data/Shared/Out/Doc.pdf, and the method returns
         // "/Shared/Out/Doc.pdf" for Properties.
         Assert.Equal(content, File.ReadAllBytes(Path.Combine(m_Server.Data, documentName + ".pdf")));
         return "/" + documentName + ".pdf";
      }

      [Theory]
      [InlineData(AuthorizationMode.Ticket)]
      [InlineData(AuthorizationMode.BasicAuthentication)]
      public void OpenListsFoldersContentTypesAndAspects(AuthorizationMode mode) {
         // The folder is created on disk before Open, so the server lists it among the children of
         // Shared.
         Directory.CreateDirectory(Path.Combine(m_Server.Data, "Shared", "Sub"));
         Open(mode);
         // GetFolders(null) lists the top level. Single also asserts that exactly one folder there
         // is named Shared.
         Folder shared = m_Connector.GetFolders(null).Single(f => f.Name == "Shared");
         Assert.Equal("Shared", shared.Path);
         Assert.Contains(m_Connector.GetFolders(shared), f => f.Path == "Shared/Sub");
         ContentType[] types = m_Connector.GetContentTypes();
         Assert.Equal(new[] { "Document (cmis:document)", "Invoice (D:demo:invoice)" }, types.Select(t => t.ToString()));
         // With true, the fields the test expects to be writable are kept and cmis:objectId is
         // left out. The next assertion shows that cmis:objectId does appear with false, typed
         // "id".
         string[] writable = m_Connector.GetIndexFields(types[1].Xml, true).Select(f => f.Id).ToArray();
         Assert.Contains("demo:invoiceDate", writable);
         Assert.Contains("cmis:name", writable);
         Assert.DoesNotContain("cmis:objectId", writable);
         Assert.Contains(m_Connector.GetIndexFields(types[1].Xml, false), f => f.Id == "cmis:objectId" && f.PropertyType == "id");
         Assert.Equal(new[] { "Reviewed (P:demo:reviewed)", "Titled (P:cm:titled)" }, m_Connector.GetAspects().Select(a => a.ToString()));
         Assert.Equal("cm:title", m_Connector.GetIndexFields(m_Connector.GetAspects(new[] { "P:cm:titled" })[0].Xml, true)[0].Id);
         m_Connector.Close();
         // The second Close checks that closing an already closed connection does not throw.
         m_Connector.Close();
      }

      [Theory]
      [InlineData(AuthorizationMode.Ticket)]
      [InlineData(AuthorizationMode.BasicAuthentication)]
      public void WrongPasswordFailsAuthorization(AuthorizationMode mode) {
         // Any exception type is accepted; only the message prefix is checked.
         Exception error = Assert.ThrowsAny<Exception>(() => Open(mode, "wrong"));
         Assert.StartsWith("Authorization failed", error.Message);
      }

      [Fact]
      public void UrlWithoutAlfrescoIsRejected() {
         // A URL with a further path after /alfresco must be refused with UrlIsNotAlfresco.
         Assert.Throws<CB_Alfresco_Lib.Alfresco.Exceptions.UrlIsNotAlfresco>(() => m_Connector.Open("", new Uri(Url + "/other"), "admin", "admin", AuthorizationMode.BasicAuthentication, TlsVersion.TLS12, 30));
      }

      [Theory]
      [InlineData(false)]
      [InlineData(true)]
      public void UploadCreatesFoldersAndSetsProperties(bool noChunk) {
         Open(AuthorizationMode.BasicAuthentication);
         // The folder name includes the flag, giving "NewFalse" and "NewTrue", so the two theory
         // cases do not write to the same place on the shared server.
         string path = Upload("Shared/New" + noChunk + "/Doc", "D:demo:invoice", new Dictionary<string, string> { { "demo:customer", "ACME" }, { "demo:invoiceDate", "01.03.2024" }, { "demo:amount", "12.5" }, { "cm:title", "Title" } }, noChunk);
         Dictionary<string, string> properties = Properties(path);
         Assert.Equal("D:demo:invoice", properties["cmis:objectTypeId"]);
         Assert.Equal("P:cm:titled", properties["cmis:secondaryObjectTypeIds"]);
         Assert.Equal("A description", properties["cmis:description"]);
         Assert.Equal("ACME", properties["demo:customer"]);
         // "01.03.2024" read with DD.MM.YYYY is 1 March 2024, which comes back as midnight UTC.
         Assert.Equal("2024-03-01T00:00:00.000Z", properties["demo:invoiceDate"]);
         Assert.Equal("12.5", properties["demo:amount"]);
         Assert.Equal("Title", properties["cm:title"]);
         // Without checkOut the document must not be left checked out.
         Assert.Equal("false", properties["cmis:isVersionSeriesCheckedOut"]);
      }

      [Fact]
      public void PropertyTheTypeLacksLeavesNoDocument() {
         Open();
         // cmis:document has no demo:customer property, so the upload throws. The folder is still
         // created, but no document file is left behind.
         Assert.ThrowsAny<Exception>(() => Upload("Shared/Bad/Doc", "cmis:document", new Dictionary<string, string> { { "demo:customer", "ACME" } }));
         Assert.True(Directory.Exists(Path.Combine(m_Server.Data, "Shared", "Bad")));
         Assert.False(File.Exists(Path.Combine(m_Server.Data, "Shared", "Bad", "Doc.pdf")));
      }

      [Fact]
      public void CheckOutMarksTheDocument() {
         Open();
         Assert.Equal("true", Properties(Upload("Shared/Out/Doc", "cmis:document", new Dictionary<string, string>(), checkOut: true))["cmis:isVersionSeriesCheckedOut"]);
      }

      [Fact]
      public void CallsAreLogged() {
         // String concatenation puts the log folder beside the data folder, not inside it, so the
         // fixture's cleanup does not remove it and the test deletes it itself.
         string log = m_Server.Data + "log";
         Open(log: log);
         m_Connector.GetFolders(null);
         m_Connector.Close();
         string[] files = Directory.GetFiles(Path.Combine(log, "000"));
         Assert.Contains(files, f => f.EndsWith(" Login.txt"));
         Assert.Contains(files, f => f.EndsWith(" GetFolders.txt") && File.ReadAllText(f).Contains("Shared"));
         Assert.Contains(files, f => f.EndsWith(" Logout.txt"));
         Directory.Delete(log, true);
      }

      [Theory]
      [InlineData("datetime", "31.12.2023", "2023-12-31T00:00:00.000Z")]
      [InlineData("integer", "+42", "42")]
      [InlineData("decimal", "1.50", "1.50")]
      [InlineData("boolean", "True", "true")]
      [InlineData("string", "x", "x")]
      [InlineData("datetime", "", null)]
      public void ValuesAreConvertedForTheirType(string type, string value, string expected) {
         // Examples: "+42" becomes "42", "1.50" keeps its trailing zero, "True" becomes "true",
         // and an empty datetime gives null.
         Assert.Equal(expected, AlfrescoConnector.ToValue(type, value, "DD.MM.YYYY"));
      }
   }
}
