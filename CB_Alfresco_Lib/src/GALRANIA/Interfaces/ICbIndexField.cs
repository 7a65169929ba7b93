/*
 * Identifies an index field by a Guid and a display label.
 */
namespace GALRANIA.Interfaces {
   using System;

   public interface ICbIndexField {
      Guid Id { get; }
      string Label { get; }
   }
}
