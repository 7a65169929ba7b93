/*
 * Read-only view of a document: its number, creation time and page count, its pages by number, and
 * its index data. Index data can be read by position as an id, label or value, or as a value
 * looked up by label.
 */
namespace GALRANIA.Interfaces {
   using System;

   public interface ICbDocument {
      int Number { get; }
      DateTime CreationDateTime { get; }
      int PageCount { get; }
      int IndexDataCount { get; }
      Guid GetIndexDataId(int position);
      string GetIndexDataLabel(int position);
      string GetIndexDataValue(int position);
      string GetIndexDataValue(string label);
      ICbPage GetPage(int pageNumber);
   }
}
