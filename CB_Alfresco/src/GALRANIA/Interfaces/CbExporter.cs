/*
 * Wraps the host's IExporter as ICbExporter. Setup and the two Convert methods test for the richer
 * optional interfaces and use them when present. Documents and pages go back to the exporter
 * through the Document and Page reverse adapters. Exporters turns the host's list into wrappers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kofax.Eclipse.Base;

namespace GALRANIA.Interfaces
{
  internal class CbExporter: ICbExporter
  {
    private readonly IExporter m_Exporter;

    public Guid Id { get { return m_Exporter.Id; } }
    public string Name { get { return m_Exporter.Name; } }
    public string Description { get { return m_Exporter.Description; } }

    public string DefaultExtension { get { return m_Exporter.DefaultExtension; } }

    /// <summary>
    /// Set once in the constructor by testing for IDocumentOutputConverter, and never changes
    /// afterwards.
    /// </summary>
    public bool IsDocumentConverter { get; }

    public bool IsCustomizable { get { return m_Exporter.IsCustomizable; } }

    public void DeserializeSettings(Stream input)
    {
      m_Exporter.DeserializeSettings(input);
    }

    public void SerializeSettings(Stream output)
    {
      m_Exporter.SerializeSettings(output);
    }

    public void Setup(IDictionary<string, string> releaseData, List<ICbDocument> documents)
    {
      // An IExporterEx receives the documents, each converted back to IDocument through Document.
      // A plain exporter gets only releaseData, and the document list is ignored.
      var exporterEx = m_Exporter as IExporterEx;
      if (exporterEx != null)
        exporterEx.Setup(releaseData, documents.Select(document => new Document(document)).Cast<IDocument>().ToList());
      else
        // ReSharper disable once ConditionIsAlwaysTrueOrFalse
        if (m_Exporter != null)
          m_Exporter.Setup(releaseData);
    }

    public void Convert(ICbDocument document, string outputFileName)
    {
      // If the exporter does not implement IDocumentOutputConverter, nothing is written and no
      // error is raised. The page overload below behaves the same way for IPageOutputConverter.
      var documentConverter = m_Exporter as IDocumentOutputConverter;
      if (documentConverter != null)
        documentConverter.Convert(new Document(document), outputFileName);
    }

    public void Convert(ICbPage page, string outputFileName)
    {
      var pageConverter = m_Exporter as IPageOutputConverter;
      if (pageConverter != null)
        pageConverter.Convert(new Page(page), outputFileName);
    }

    #region Interface Methods

    internal CbExporter(IExporter exporter)
    {
      m_Exporter = exporter;
      IsDocumentConverter = m_Exporter is IDocumentOutputConverter;
    }

    #endregion

    /// <summary>
    /// Returns one CbExporter for each input, in the same order.
    /// </summary>
    internal static List<ICbExporter> Exporters(IList<IExporter> exporters)
    {
      return exporters.Select(exporter => new CbExporter(exporter)).Cast<ICbExporter>().ToList();
    }
  }
}
