/*
 * Adapts the host's IDocument to ICbDocument. Members pass straight through, except that index
 * values never come back as null and each page is wrapped in a new CbPage.
 */
using System;
using Kofax.Eclipse.Base;

namespace GALRANIA.Interfaces
{
  internal class CbDocument: ICbDocument
  {
    private readonly IDocument m_Document;

    public int Number { get { return m_Document.Number; } }
    public DateTime CreationDateTime { get { return m_Document.CreationDateTime; } }
    public int PageCount { get { return m_Document.PageCount; } }
    public int IndexDataCount { get { return m_Document.IndexDataCount; } }

    public Guid GetIndexDataId(int position)
    {
      return m_Document.GetIndexDataId(position);
    }

    public string GetIndexDataLabel(int position)
    {
      return m_Document.GetIndexDataLabel(position);
    }
    
    public string GetIndexDataValue(int position)
    {
      // A null value becomes an empty string in both overloads, so callers can use the result
      // without a null check. Labels and ids are returned unchanged.
      return m_Document.GetIndexDataValue(position) ?? string.Empty;
    }

    public string GetIndexDataValue(string label)
    {
      return m_Document.GetIndexDataValue(label) ?? string.Empty;
    }

    public ICbPage GetPage(int pageNumber)
    {
      // A new CbPage is made on each call, so a changed Number on one wrapper is not seen by the
      // next.
      return new CbPage(m_Document.GetPage(pageNumber));
    }

    #region Interface Methods

    internal CbDocument(IDocument document)
    {
      m_Document = document;
    }

    #endregion
  }
}
