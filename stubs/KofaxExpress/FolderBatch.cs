// Stand-in for the capture host program's batch: a folder whose sub-folders are the documents and
// whose image files are their pages; an optional index.txt of Label=Value lines holds a document's
// index data. The batch is its own job.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Kofax.Eclipse.Base;

namespace KofaxExpress
{
  internal class IndexField : IIndexField
  {
    public Guid Id { get; }
    public string Label { get; }

    public IndexField(string label)
    {
      Label = label;
      using (var md5 = MD5.Create())
        Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(label)));
    }
  }

  internal class FolderPage : IPage
  {
    public int Number { get; }
    public int SheetNumber => Number;
    public DateTime CreationDateTime { get; }
    public string OutputFileName { get; }

    public FolderPage(FileInfo file, int number)
    {
      Number = number;
      CreationDateTime = file.CreationTime;
      OutputFileName = file.FullName;
    }
  }

  internal class FolderDocument : IDocument
  {
    private static readonly string[] s_Images = { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".gif" };
    private readonly List<FolderPage> m_Pages;
    internal readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();
    internal IIndexField[] m_Fields;

    public int Number { get; }
    public DateTime CreationDateTime { get; }
    public int IndexDataCount => m_Fields.Length;
    public Guid GetIndexDataId(int position) => m_Fields[position].Id;
    public string GetIndexDataLabel(int position) => m_Fields[position].Label;
    public string GetIndexDataValue(int position) => GetIndexDataValue(m_Fields[position].Label);
    public string GetIndexDataValue(string label) => m_Values.TryGetValue(label, out var value) ? value : null;
    public int PageCount => m_Pages.Count;
    public IPage GetPage(int pageNumber) => m_Pages[pageNumber - 1];

    public FolderDocument(DirectoryInfo folder, int number)
    {
      Number = number;
      CreationDateTime = folder.CreationTime;
      m_Pages = folder.GetFiles().Where(file => s_Images.Contains(file.Extension.ToLowerInvariant()))
        .OrderBy(file => file.Name, StringComparer.Ordinal).Select((file, i) => new FolderPage(file, i + 1)).ToList();
      var index = Path.Combine(folder.FullName, "index.txt");
      if (File.Exists(index))
        foreach (var line in File.ReadAllLines(index).Where(line => line.IndexOf('=') > 0))
          m_Values[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
    }
  }

  internal class FolderBatch : IBatchEx, IJob
  {
    private readonly DirectoryInfo m_Folder;
    private readonly List<FolderDocument> m_Documents;

    public string Name => m_Folder.Name;
    public DateTime CreationDateTime => m_Folder.CreationTime;
    public int DocumentCount => m_Documents.Count;
    public int FirstDocumentNumber => 1;
    public int LastDocumentNumber => m_Documents.Count;
    public int IndexFieldCount => IndexFields.Length;
    public IDocument GetDocument(int docNumber) => m_Documents[docNumber - 1];
    public IIndexField GetIndexField(int position) => IndexFields[position];
    public int BitonalImagesCount => 0;
    public int ColorImagesCount => TotalImagesCount;
    public int GrayscaleImagesCount => 0;
    public int ManuallyDeletedPagesCount => 0;
    public int TotalImagesCount => TotalPagesCount;
    public int TotalPagesCount => m_Documents.Sum(document => document.PageCount);
    public int VRSDeletedPagesCount => 0;
    public string JobPath => m_Folder.Parent.FullName;
    public IIndexField[] IndexFields { get; }
    public int BatchCount => 1;
    public IBatch GetBatch(string batchName) => batchName == Name ? this : null;

    public FolderBatch(string folder)
    {
      m_Folder = new DirectoryInfo(folder);
      m_Documents = m_Folder.GetDirectories().OrderBy(directory => directory.Name, StringComparer.Ordinal)
        .Select((directory, i) => new FolderDocument(directory, i + 1)).ToList();
      IndexFields = m_Documents.SelectMany(document => document.m_Values.Keys).Distinct().Select(label => new IndexField(label)).ToArray();
      foreach (var document in m_Documents)
        document.m_Fields = IndexFields;
    }
  }
}
