/*
 * Unit tests for the export connector's identity, release-mode guards, settings persistence and
 * product info. Load builds a connector from whatever a Serializer writes into a memory stream.
 * Lines serializes the connector back and splits the UTF-8 text on CRLF, so tests can check each
 * setting by its index. Settings101 is a full version-101 record that the other test classes also
 * use. Defaults and older records (versions 7 and 0) are checked by the version-101 lines they
 * produce.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CB_Alfresco;
using GALRANIA.Common;
using Kofax.Eclipse.Base;
using Xunit;

namespace CB_Alfresco.Tests
{
  public class ExportConnectorTests
  {
    /// <summary>
    /// With a null write the stream stays empty, so DeserializeSettings reads no data. The
    /// Serializer is disposed before the rewind to position 0, which is needed because writing
    /// leaves the position at the end.
    /// </summary>
    internal static ExportConnector Load(Action<Serializer> write)
    {
      var connector = new ExportConnector();
      using (var stream = new MemoryStream())
      {
        if (write != null)
          using (var writer = new Serializer(stream))
            write(writer);
        stream.Position = 0;
        connector.DeserializeSettings(stream);
      }
      return connector;
    }

    /// <summary>
    /// StringSplitOptions.None keeps empty entries, so entry n is the n-th serialized line even
    /// when a value is an empty string.
    /// </summary>
    internal static string[] Lines(ExportConnector connector)
    {
      using (var stream = new MemoryStream())
      {
        connector.SerializeSettings(stream);
        return Encoding.UTF8.GetString(stream.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
      }
    }

    [Fact]
    public void IdentityAndModes()
    {
      var connector = new ExportConnector();
      Assert.Equal(new Guid("6f0c2a8e-3b1d-4c57-9e42-7a15d0b9c3e1"), connector.Id);
      Assert.Equal("Alfresco", connector.Name);
      Assert.Equal("Export to Alfresco", connector.Description);
      Assert.True(connector.IsSupported(ReleaseMode.RELMODE_MULTI_PAGE));
      Assert.False(connector.IsSupported(ReleaseMode.RELMODE_SINGLE_PAGE));
      // Only multi-page mode is supported, so the single-page entry points throw. This message
      // also names the connector.
      Assert.Equal("Multi-page connector is called like a single-page one: Alfresco", Assert.Throws<Exception>(() => connector.StartDocument(null)).Message);
      Assert.Throws<Exception>(() => connector.Release((IPage)null));
      Assert.Throws<Exception>(() => connector.EndDocument(null, null, ReleaseResult.RELEASE_OK));
      // The obsolete overloads of Setup and StartRelease throw, and the message names the method
      // and v1.0.
      Assert.Equal("Obsolete method is called: Setup() v1.0", Assert.Throws<Exception>(() => connector.Setup(null, (IIndexField[])null, null)).Message);
      Assert.Equal("Obsolete method is called: StartRelease() v1.0", Assert.Throws<Exception>(() => connector.StartRelease(null, null, null)).Message);
    }

    /// <summary>
    /// The entries follow the serialized order. The password is the Base64 of its UTF-8 bytes. The
    /// aspect count is followed by that many aspect ids, the mapping count by that many field/label
    /// pairs, and the date format comes last.
    /// </summary>
    internal static readonly string[] Settings101 =
    {
      "101", "http://localhost:9/alfresco", "True", "admin", Convert.ToBase64String(Encoding.UTF8.GetBytes("sécret")), "1", "12", "True", "4096", "30",
      "True", "False", "2b1f36cb-d295-45c4-85cb-11d743dfdbe4", "Shared", "<BatchName>\"/\"<DocNumber>", "Title", "Invoice (D:demo:invoice)",
      "1", "P:cm:titled", "1", "demo:customer", "Customer", "DD.MM.YYYY"
    };

    [Fact]
    public void SettingsRoundTrip()
    {
      var connector = Load(writer => { foreach (var line in Settings101) writer.Write(line); });
      // Only the first Settings101.Length lines are compared, since the serialized output can run
      // longer.
      Assert.Equal(Settings101, Lines(connector).Take(Settings101.Length));
      // The password must appear in no serialized line as plain text.
      Assert.DoesNotContain("sécret", string.Join("\n", Lines(connector)));
    }

    [Fact]
    public void EmptyOrUnreadableStreamGivesDefaults()
    {
      // The inputs are an empty stream, the unknown version 102, and a 101 record where "maybe"
      // stands in a boolean slot. Each one yields the full default set rather than a partly read
      // record.
      foreach (var connector in new[] { Load(null), Load(writer => writer.Write(102)), Load(writer => { writer.Write(101); writer.Write("http://x"); writer.Write("maybe"); }) })
      {
        var lines = Lines(connector);
        Assert.Equal("http://localhost:8080/alfresco", lines[1]);
        Assert.Equal("0", lines[5]);
        Assert.Equal("1048576", lines[8]);
        Assert.Equal("100", lines[9]);
        Assert.Equal("2b1f36cb-d295-45c4-85cb-11d743dfdbe4", lines[12]);
        Assert.Equal("<BatchName>\"/\"<DocNumberWithZero[8]>", lines[14]);
        // With no aspects and no mappings, entries 17 and 18 hold the two zero counts, so the date
        // format lands at index 19.
        Assert.Equal("YYYYMMDD", lines[19]);
      }
    }

    [Fact]
    public void OlderVersionsReadIntoTheirFields()
    {
      // Version 7 writes typed values (bool, int, Guid, string array) instead of strings, and
      // reading it maps them onto the version-101 layout.
      Action<Serializer, Guid> version7 = (writer, protocol) =>
      {
        writer.Write(7); writer.Write("http://old/alfresco"); writer.Write(true); writer.Write("user"); writer.WritePassword("pw");
        writer.Write(protocol); writer.Write(2); writer.Write(45); writer.Write(true); writer.Write(Guid.Empty); writer.Write("Repo");
        writer.Write("<DocNumber>"); writer.Write("Desc"); writer.Write("Type (T:x)"); writer.Write(new[] { "P:a" });
        writer.Write(1); writer.Write("x:f"); writer.Write("F"); writer.Write("MMDDYYYY"); writer.Write(true);
      };
      var basic = Lines(Load(writer => version7(writer, Guid.NewGuid())));
      // Fields that version 7 lacks get the values chosen on upgrade. For example, index 8 becomes
      // 65536, not the 1048576 of a fresh default, while the written true surfaces at index 11.
      Assert.Equal(new[] { "101", "http://old/alfresco", "True", "user", Convert.ToBase64String(Encoding.UTF8.GetBytes("pw")), "1", "2", "False", "65536", "45",
        "False", "True", "00000000-0000-0000-0000-000000000000", "Repo", "<DocNumber>", "Desc", "Type (T:x)", "1", "P:a", "1", "x:f", "F", "MMDDYYYY" }, basic.Take(23));
      var ticket = Lines(Load(writer => version7(writer, new Guid("{CBCD68F3-2586-4DF0-A370-7A9ABCA66485}"))));
      // With this particular protocol Guid index 5 reads "0", whereas a random Guid gives "1".
      Assert.Equal("0", ticket[5]);

      // version 0 kept the password in plain text and had no date format
      var version0 = Lines(Load(writer =>
      {
        writer.Write(0); writer.Write("http://v0"); writer.Write(false); writer.Write("u"); writer.Write("plain"); writer.Write(false);
        writer.Write(Guid.Empty); writer.Write("R"); writer.Write("<DocNumber>"); writer.Write(""); writer.Write(""); writer.Write(0);
      }));
      // Version 0 has no timeout either, so index 9 gets the default 100.
      Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("plain")), version0[4]);
      Assert.Equal("100", version0[9]);
      Assert.Equal("YYYYMMDD", version0[19]);
    }

    [Fact]
    public void ProductInfosAnswersItsKeys()
    {
      // An empty request dictionary is enough to get these keys answered.
      var infos = new ExportConnector().ProductInfos(new Dictionary<string, string[]>());
      Assert.Equal(new[] { "0", "6f0c2a8e-3b1d-4c57-9e42-7a15d0b9c3e1", "Alfresco", "Alfresco", "1.1.0.0", "Kofax Express,Export Connectors", "Kofax Express,3.2" }, infos["GALRANIA.Id"]);
      Assert.Equal(new[] { "CB_Alfresco_Ext.exe", "CB_Alfresco_Lib.dll" }, infos["GALRANIA.Exp.Bin"]);
      Assert.Equal(new[] { "CB_ProductInfo.dll" }, infos["GALRANIA.Exp.Bin.DelIfLast"]);
    }
  }
}
