/*
 * Read-only view of a batch. It gives the batch's name and creation time and its counts of
 * documents, pages and images, split by color mode and by deletion. It also gives access to
 * documents by number and to index fields by position.
 */
namespace GALRANIA.Interfaces {
   using System;

   public interface ICbBatch {
      string Name { get; }
      DateTime CreationDateTime { get; }
      int DocumentCount { get; }
      int PageCount { get; }
      int FirstDocumentNumber { get; }
      int LastDocumentNumber { get; }
      int IndexFieldCount { get; }
      ICbDocument GetDocument(int docNumber);
      ICbIndexField GetIndexField(int position);
      int BitonalImagesCount { get; }
      int ColorImagesCount { get; }
      int GrayscaleImagesCount { get; }
      int ManuallyDeletedPagesCount { get; }
      int TotalImagesCount { get; }
      int TotalPagesCount { get; }
      int VRSDeletedPagesCount { get; }
   }
}
