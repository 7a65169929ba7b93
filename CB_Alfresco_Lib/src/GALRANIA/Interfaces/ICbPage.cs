/*
 * Describes a page: a settable number, sheet number, output file, creation time and string
 * properties.
 */
namespace GALRANIA.Interfaces {
   using System;
   using System.Collections.Generic;

   public interface ICbPage {
      int Number { get; set; }
      int SheetNumber { get; }
      string OutputFileName { get; }
      DateTime CreationDateTime { get; }
      IDictionary<string, string> Properties { get; }
   }
}
