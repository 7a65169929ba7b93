/*
 * Contract for a pluggable exporter. It covers identity and description, a default file extension
 * and settings saved to and restored from streams. It also covers a setup step taking release data
 * and documents, and conversion of a whole document or a single page to an output file.
 */
namespace GALRANIA.Interfaces {
   using System;
   using System.Collections.Generic;
   using System.IO;

   public interface ICbExporter {
      Guid Id { get; }
      string Name { get; }
      string Description { get; }
      string DefaultExtension { get; }
      bool IsDocumentConverter { get; }
      bool IsCustomizable { get; }

      void DeserializeSettings(Stream input);
      void SerializeSettings(Stream output);
      void Setup(IDictionary<string, string> releaseData, List<ICbDocument> documents);
      void Convert(ICbDocument document, string outputFileName);
      void Convert(ICbPage page, string outputFileName);
   }
}
