/*
 * Adapts the host's IBatch to ICbBatch. Each call to GetDocument or GetIndexField returns a new
 * wrapper. The extra statistics come from the optional IBatchEx interface, with fallbacks when the
 * batch does not implement it.
 */
using System;
using Kofax.Eclipse.Base;

namespace GALRANIA.Interfaces
{
  internal class CbBatch: ICbBatch
  {
    private readonly IBatch m_Batch;

    public string Name { get { return m_Batch.Name; } }
    public DateTime CreationDateTime { get { return m_Batch.CreationDateTime; } }
    public int DocumentCount { get { return m_Batch.DocumentCount; } }

    /// <summary>
    /// The count is worked out on every read by walking the documents and is not cached.
    /// </summary>
    public int PageCount
    {
      get
      {
        var pageCount = 0;
        // The range is inclusive at both ends. For example, with documents 1 to 3 holding 2, 1 and
        // 4 pages, the result is 7. If LastDocumentNumber is below FirstDocumentNumber, the result
        // is 0.
        for (var docNumber = FirstDocumentNumber; docNumber <= LastDocumentNumber; docNumber++)
          pageCount += GetDocument(docNumber).PageCount;
        return pageCount;
      }
    }

    public int FirstDocumentNumber { get { return m_Batch.FirstDocumentNumber; } }
    public int LastDocumentNumber { get { return m_Batch.LastDocumentNumber; } }
    public int IndexFieldCount { get { return m_Batch.IndexFieldCount; } }

    public ICbDocument GetDocument(int docNumber)
    {
      return new CbDocument(m_Batch.GetDocument(docNumber));
    }

    public ICbIndexField GetIndexField(int position)
    {
      return new CbIndexField(m_Batch.GetIndexField(position));
    }

    /// <summary>
    /// This and the following counters return 0 when the batch does not implement IBatchEx.
    /// </summary>
    public int BitonalImagesCount { get { var batchEx = m_Batch as IBatchEx; return batchEx == null ? 0 : batchEx.BitonalImagesCount; } }
    public int ColorImagesCount { get { var batchEx = m_Batch as IBatchEx; return batchEx == null ? 0 : batchEx.ColorImagesCount; } }
    public int GrayscaleImagesCount { get { var batchEx = m_Batch as IBatchEx; return batchEx == null ? 0 : batchEx.GrayscaleImagesCount; } }
    public int ManuallyDeletedPagesCount { get { var batchEx = m_Batch as IBatchEx; return batchEx == null ? 0 : batchEx.ManuallyDeletedPagesCount; } }
    public int TotalImagesCount { get { var batchEx = m_Batch as IBatchEx; return batchEx == null ? 0 : batchEx.TotalImagesCount; } }
    /// <summary>
    /// Unlike the other counters, TotalPagesCount falls back to the summed PageCount instead of 0.
    /// </summary>
    public int TotalPagesCount { get { var batchEx = m_Batch as IBatchEx; return batchEx == null ? PageCount : batchEx.TotalPagesCount; } }
    public int VRSDeletedPagesCount { get { var batchEx = m_Batch as IBatchEx; return batchEx == null ? 0 : batchEx.VRSDeletedPagesCount; } }

    #region Interface Methods

    internal CbBatch(IBatch batch)
    {
      m_Batch = batch;
    }

    #endregion
  }
}
