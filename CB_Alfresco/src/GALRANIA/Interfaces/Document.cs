/*
 * Reverse adapter that presents an ICbDocument as the host's IDocument, so it can be handed to
 * IExporterEx.Setup and IDocumentOutputConverter.Convert. Every member forwards to the wrapped
 * document. When that document is a CbDocument, the index values are already non-null.
 */
using System;
using Kofax.Eclipse.Base;

namespace GALRANIA.Interfaces
{
  internal class Document: IDocument
  {
    private readonly ICbDocument m_Document;

    public int Number { get { return m_Document.Number; } }
    public DateTime CreationDateTime { get { return m_Document.CreationDateTime; } }

    public int IndexDataCount { get { return m_Document.IndexDataCount; } }

    public Guid GetIndexDataId(Int32 position)
    {
      return m_Document.GetIndexDataId(position);
    }

    public String GetIndexDataLabel(Int32 position)
    {
      return m_Document.GetIndexDataLabel(position);
    }
    
    public String GetIndexDataValue(Int32 position)
    {
      return m_Document.GetIndexDataValue(position);
    }

    public String GetIndexDataValue(String label)
    {
      return m_Document.GetIndexDataValue(label);
    }

    public Int32 PageCount { get { return m_Document.PageCount; } }
    public IPage GetPage(int pageNumber)
    {
      // Each page is wrapped in Page, so the returned IPage also implements IPageEx and carries
      // its Properties.
      return new Page(m_Document.GetPage(pageNumber));
    }

    #region Interface Methods

    internal Document(ICbDocument document)
    {
      m_Document = document;
    }

    #endregion
  }
}
