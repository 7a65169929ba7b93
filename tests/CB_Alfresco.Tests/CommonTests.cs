/*
 * Unit tests for the shared helpers: settings serialization and its clipboard round trip, the
 * stream serializer's error cases, document name expressions, the numbered temporary folder and
 * MIME type lookup. Each test calls the static helpers directly, and TempDirectory is opened and
 * closed within its own test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CB_Alfresco_Lib;
using GALRANIA.Common;
using Xunit;

namespace CB_Alfresco.Tests
{
  public class CommonTests
  {
    /// <summary>
    /// Deserialize must read the fields in the same order that Serialize writes them, Url then
    /// Aspects, and it returns a new instance instead of filling this one.
    /// </summary>
    private class Settings : ISerializable
    {
      internal string Url = "http://a/alfresco";
      internal string[] Aspects = { "P:cm:titled", "P:x" };
      public Guid TypeId { get { return new Guid("11111111-2222-3333-4444-555555555555"); } }
      public string Label { get { return "Alfresco"; } }

      public ISerializable Deserialize(Deserializer reader)
      {
        return new Settings { Url = reader.ReadString(), Aspects = reader.ReadArrayString() };
      }

      public void Serialize(Serializer writer)
      {
        writer.Write(Url);
        writer.Write(Aspects);
      }
    }

    [Fact]
    public void SettingsTravelThroughTheClipboard()
    {
      Utilities.ToClipboard(new Settings { Url = "http://b/alfresco", Aspects = new[] { "P:y" } });
      var copy = (Settings)Utilities.FromClipboard(new Settings());
      Assert.Equal("http://b/alfresco", copy.Url);
      Assert.Equal(new[] { "P:y" }, copy.Aspects);
      // text pasted back from a text box with every line ending doubled
      Utilities.ToClipboard(Utilities.FromClipboard().Replace("\r\n", "\r\n\r\n"));
      Assert.Equal("http://b/alfresco", ((Settings)Utilities.FromClipboard(new Settings())).Url);
    }

    [Fact]
    public void DeserializerThrowsPastTheEndAndOnMalformedValues()
    {
      using (var stream = new MemoryStream())
      {
        using (var writer = new Serializer(stream))
        {
          writer.Write("x");
          Assert.Equal(3, stream.Length);
        }
        stream.Position = 0;
        using (var reader = new Deserializer(stream))
        {
          // Reading "x" as an integer throws FormatException, and the following ReadString hits
          // the end of the stream. This shows that the failed read still consumed the value.
          Assert.Throws<FormatException>(() => reader.ReadInt32());
          Assert.Throws<EndOfStreamException>(() => reader.ReadString());
        }
      }
    }

    private static string Name(string expression, params string[] indexValues)
    {
      // The first date feeds ExportDate and ExportTime, 12 is the document number, 3 is the page
      // count, and the second date feeds Date and Time.
      return EvaluateDocumentName.Instance.Evaluate(expression, "Batch1", new DateTime(2024, 3, 1, 9, 8, 7), 12, 3, new DateTime(2025, 12, 31, 23, 59, 58), new List<string>(indexValues));
    }

    [Fact]
    public void DocumentNameTags()
    {
      // DocNumberWithZero[8] pads 12 to eight digits, and the quoted "/" is copied unchanged.
      Assert.Equal("Batch1/00000012", Name("<BatchName>\"/\"<DocNumberWithZero[8]>"));
      Assert.Equal("20240301-090807/12-3", Name("<ExportDate>\"-\"<ExportTime>\"/\"<DocNumber>\"-\"<PageCount>"));
      // IndexField is 1-based: with the values A and B, IndexField[2] gives B, and IndexField[0]
      // throws below.
      Assert.Equal("20251231 235958 B", Name("<Date>\" \"<Time>\" \"<IndexField[2]>", "A", "B"));
    }

    [Fact]
    public void DocumentNameErrors()
    {
      Assert.Contains("unknown tag <Nope>", Assert.Throws<Exception>(() => Name("<Nope>")).Message);
      Assert.Contains("unexpected text", Assert.Throws<Exception>(() => Name("\"open")).Message);
      Assert.Contains("unexpected text", Assert.Throws<Exception>(() => Name("Batch")).Message);
      Assert.Throws<ArgumentOutOfRangeException>(() => Name("<IndexField[0]>", "A"));
      // the result must stay a path of non-empty names without reserved characters
      foreach (var expression in new[] { "", "\"a//b\"", "\"/a\"", "\"a:b\"", "<IndexField[1]>", "\"a.\"" })
        Assert.Contains("invalid result", Assert.Throws<Exception>(() => Name(expression, "")).Message);
    }

    [Fact]
    public void TempFilesAreNumberedDownAndRemoved()
    {
      // With 3, names are numbered downward from 2. The hand-made 000000001.tif makes the second
      // call skip to 0, and the third call throws because no number is left.
      TempDirectory.Open("AlfrescoTest", 3);
      var first = TempDirectory.NewShortFileName(".pdf");
      Assert.Equal("000000002.pdf", Path.GetFileName(first));
      File.WriteAllText(Path.Combine(Path.GetDirectoryName(first), "000000001.tif"), "");
      Assert.Equal("000000000.tif", Path.GetFileName(TempDirectory.NewShortFileName(".tif")));
      Assert.Throws<Exception>(() => TempDirectory.NewShortFileName(".tif"));
      TempDirectory.Close();
      Assert.False(Directory.Exists(Path.GetDirectoryName(first)));
    }

    [Fact]
    public void MimeTypes()
    {
      // The extension is matched regardless of case, and an unknown extension falls back to
      // application/octet-stream.
      Assert.Equal("application/pdf", Mime.Type(".PDF"));
      Assert.Equal("image/tiff", Mime.Type(".tif"));
      Assert.Equal("application/octet-stream", Mime.Type(".xyz"));
    }
  }
}
