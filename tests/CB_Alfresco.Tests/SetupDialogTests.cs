/*
 * UI tests for the setup dialog, run through the connector's Setup with one Host object that
 * serves as job, licence and PDF exporter. The Setup helper polls the open forms with a WinForms
 * timer while the modal dialog runs. Once the dialog is ready it hands the dialog to a callback
 * that sets values and closes it. The results are read back with ExportConnectorTests.Lines.
 * Further tests check how TLS flags map to combo items and how an activation code is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using CB_Alfresco_Lib;
using CB_Alfresco_Lib.Dialogs;
using GALRANIA.Common;
using GALRANIA.Common.Controls;
using GALRANIA.Interfaces;
using Kofax.Eclipse.Base;
using Xunit;

namespace CB_Alfresco.Tests
{
  public class SetupDialogTests : IClassFixture<AlfrescoServerFixture>
  {
    /// <summary>
    /// This equals the file-type entry in the settings records, so the Host is matched as the
    /// chosen converter.
    /// </summary>
    private const string Pdf = "2b1f36cb-d295-45c4-85cb-11d743dfdbe4";

    // the host's job (index fields Customer and Title), licence and PDF exporter
    private class Host : IJob, IApplication, IExporter, IDocumentOutputConverter, ICbJob
    {
      private class Field : IIndexField, ICbIndexField
      {
        public Guid Id => Guid.Empty;
        public string Label { get; set; }
      }

      public string JobPath => "";
      public IIndexField[] IndexFields => new IIndexField[] { new Field { Label = "Customer" }, new Field { Label = "Title" } };
      /// <summary>
      /// The explicit ICbJob members return the same two fields and no batches.
      /// </summary>
      ICbIndexField[] ICbJob.IndexFields => IndexFields.Cast<ICbIndexField>().ToArray();
      public int BatchCount => 0;
      public IBatch GetBatch(string batchName) => null;
      ICbBatch ICbJob.GetBatch(string batchName) => null;
      public string PartNumber => "";
      public string SerialNumber => "";
      public string LicenseLevel => "";
      public Guid Id => new Guid(Pdf);
      public string Name => "PDF";
      public string Description => "";
      public string DefaultExtension => "pdf";
      public bool IsCustomizable => false;
      public void DeserializeSettings(Stream input) { }
      public void SerializeSettings(Stream output) { }
      public void Setup(IDictionary<string, string> releaseData) { }
      public void Convert(IDocument document, string outputFileName) { }
    }

    private readonly AlfrescoServerFixture m_Server;
    private readonly Host m_Host = new Host();

    public SetupDialogTests(AlfrescoServerFixture server)
    {
      m_Server = server;
    }

    // runs the host's Setup; once the dialog is shown and ready, drive sets it and clicks OK or Cancel
    private void Setup(ExportConnector connector, Func<SetupDialog, bool> ready, Action<SetupDialog> drive)
    {
      // connector.Setup blocks while the dialog is modal, and the timer ticks every 100 ms through
      // that dialog's message loop. Stopping the timer before drive keeps a later tick from
      // driving the dialog a second time. An exception thrown inside the loop is stored and the
      // dialog is closed with Abort. After Setup returns, ExceptionDispatchInfo rethrows it with
      // its original stack trace.
      Exception error = null;
      var timer = new Timer { Interval = 100 };
      timer.Tick += (s, e) =>
      {
        var dialog = Application.OpenForms.OfType<SetupDialog>().FirstOrDefault();
        if (null == dialog || !dialog.Visible || !ready(dialog))
          return;
        timer.Stop();
        try
        {
          drive(dialog);
        }
        catch (Exception exception)
        {
          error = exception;
          dialog.DialogResult = DialogResult.Abort;
        }
      };
      timer.Start();
      connector.Setup(new List<IExporter> { m_Host }, m_Host, new Dictionary<string, string>(), m_Host);
      timer.Dispose();
      if (null != error)
        ExceptionDispatchInfo.Capture(error).Throw();
    }

    [Fact]
    public void OkKeepsTheValuesCancelDropsThem()
    {
      // A connector loaded from an empty stream starts from the defaults.
      var connector = ExportConnectorTests.Load(null);
      Setup(connector, x => true, dialog =>
      {
        dialog.Url = "http://localhost:9/alfresco";
        dialog.UserName = "user";
        dialog.Password = "pw";
        dialog.Authorization = AuthorizationMode.BasicAuthentication;
        // These two flags serialize as "24" at index 6, and BasicAuthentication gives "False" at
        // index 2.
        dialog.SslAllowedVersions = TlsVersion.TLS12 | TlsVersion.TLS13;
        dialog.NoChunk = true;
        dialog.ChunkSize = 4096;
        dialog.Timeout = 30;
        dialog.CheckOut = true;
        dialog.Repository = "Shared";
        dialog.DocumentName = "<DocNumber>";
        dialog.Description = "Title";
        dialog.ContentType = "Invoice (D:demo:invoice)";
        dialog.AspectIds = new[] { "P:cm:titled" };
        dialog.IndexFieldMapping = new Dictionary<string, string> { { "demo:customer", "Customer" } };
        dialog.DateFormat = "DD.MM.YYYY";
        dialog.AcceptButton.PerformClick();
      });
      // One aspect and one mapping give the count "1" at indexes 17 and 19.
      var expected = new[] { "101", "http://localhost:9/alfresco", "False", "user", "cHc=", "1", "24", "True", "4096", "30",
        "True", "False", Pdf, "Shared", "<DocNumber>", "Title", "Invoice (D:demo:invoice)", "1", "P:cm:titled", "1", "demo:customer", "Customer", "DD.MM.YYYY" };
      Assert.Equal(expected, ExportConnectorTests.Lines(connector).Take(expected.Length));

      // The second run sees the stored Description, so the dialog starts from the saved values.
      // Cancel must leave every stored line unchanged.
      Setup(connector, x => true, dialog =>
      {
        Assert.Equal("Title", dialog.Description);
        dialog.Url = "http://other";
        dialog.Description = "";
        dialog.CancelButton.PerformClick();
      });
      Assert.Equal(expected, ExportConnectorTests.Lines(connector).Take(expected.Length));
    }

    [Fact]
    public void MappingFollowsTheFieldsOfTheChosenTypeAndAspects()
    {
      // The admin record points at the fixture's port and maps two fields: demo:customer from the
      // type and cm:title from the titled aspect.
      var settings = new[] { "101", "http://localhost:" + m_Server.Port + "/alfresco", "True", "admin", "YWRtaW4=", "1", "8", "False", "65536", "30",
        "False", "False", Pdf, "Shared", "<DocNumber>", "", "Invoice (D:demo:invoice)", "1", "P:cm:titled", "2", "demo:customer", "Customer", "cm:title", "Title", "YYYYMMDD" };
      var connector = ExportConnectorTests.Load(writer => { foreach (var line in settings) writer.Write(line); });
      // The ready check waits for Connected, so the type and aspect lists from the server are
      // loaded before driving.
      Setup(connector, x => x.Connected, dialog =>
      {
        Assert.Equal("Shared", dialog.Repository);
        Assert.Equal(new[] { "P:cm:titled" }, dialog.AspectIds);
        Assert.Equal(2, dialog.IndexFieldMapping.Count);
        // unchecking the aspect drops its field only
        dialog.Controls.OfType<CheckedListBox>().Single().SetItemChecked(1, false);
        Assert.Equal(new Dictionary<string, string> { { "demo:customer", "Customer" } }, dialog.IndexFieldMapping);
        // connecting again rebuilds the lists, keeping the choices
        dialog.Controls.OfType<Button>().Single(x => x.Text == "Connect").PerformClick();
        Assert.True(dialog.Connected);
        Assert.Equal("Invoice (D:demo:invoice)", dialog.ContentType);
        Assert.Equal(new Dictionary<string, string> { { "demo:customer", "Customer" } }, dialog.IndexFieldMapping);
        // a type without the field drops it
        dialog.Controls.OfType<ComboBox>().Single(x => x.Items.Count > 0 && x.Items[0].ToString() == "Document (cmis:document)").SelectedIndex = 0;
        // The new type has no demo:customer, so the mapping ends up empty.
        Assert.Empty(dialog.IndexFieldMapping);
        dialog.AcceptButton.PerformClick();
      });
      var lines = ExportConnectorTests.Lines(connector);
      // After OK, index 2 reads "True", the repository is kept, the type is the new one, and both
      // the aspect count and the mapping count are 0.
      Assert.Equal(new[] { "True", "Shared", "Document (cmis:document)", "0", "0" }, new[] { lines[2], lines[13], lines[16], lines[17], lines[18] });
    }

    [Fact]
    public void TlsFlagsMapToTheirItems()
    {
      using (var dialog = new SetupDialog("1", "", false, new List<ICbExporter>(), m_Host, new Dictionary<string, string>(), null))
      {
        var combo = dialog.Controls.OfType<CheckedComboBox>().Single();
        dialog.SslAllowedVersions = TlsVersion.SSL30 | TlsVersion.TLS11 | TlsVersion.TLS13;
        // The combo text lists the checked items joined by ", ", and reading the property returns
        // the same flags. Assigning TLS12 afterwards replaces the earlier checks rather than
        // adding to them.
        Assert.Equal("SSL 3.0, TLS 1.1, TLS 1.3", combo.Text);
        Assert.Equal(TlsVersion.SSL30 | TlsVersion.TLS11 | TlsVersion.TLS13, dialog.SslAllowedVersions);
        dialog.SslAllowedVersions = TlsVersion.TLS12;
        Assert.Equal("TLS 1.2", combo.Text);
        Assert.Equal(TlsVersion.TLS12, dialog.SslAllowedVersions);
      }
    }

    [Fact]
    public void ActivationCodeIsStoredButNotAccepted()
    {
      // The instance is created under a test name, and the finally block deletes its data
      // directory.
      ExportConnectorSettings.CreateInstance("AlfrescoSetupTest", "12345", "Desktop");
      try
      {
        // Activate rejects this code but still stores it. Reading the instance back shows the
        // space replaced by a hyphen, so "abcde fghij-k" is stored as "abcde-fghij-k".
        Assert.False(SetupDialog.Activate("abcde fghij-k"));
        ExportConnectorSettings.CreateInstance("AlfrescoSetupTest", "12345", "Desktop"); // read back
        Assert.Equal("abcde-fghij-k", ExportConnectorSettings.Instance.ActivationCode);
      }
      finally
      {
        Directory.Delete(Utilities.GetSpecialName(Utilities.SpecialName.ConnectorDataDirectory, "AlfrescoSetupTest"), true);
      }
    }
  }
}
