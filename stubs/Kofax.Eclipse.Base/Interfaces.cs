// Stand-in for the capture host's SDK (Kofax.Eclipse.Base): only the interfaces and enums that the
// export connector implements or calls, with only those members. The host program itself is
// played by stubs/KofaxExpress.
using System;
using System.Collections.Generic;
using System.IO;

namespace Kofax.Eclipse.Base
{
  public enum ReleaseMode { RELMODE_SINGLE_PAGE, RELMODE_MULTI_PAGE }

  public enum ReleaseResult { RELEASE_OK, RELEASE_FAILED }

  public interface IApplication
  {
    string PartNumber { get; }
    string SerialNumber { get; }
    string LicenseLevel { get; }
  }

  public interface IIndexField
  {
    Guid Id { get; }
    string Label { get; }
  }

  public interface IPage
  {
    int Number { get; }
    int SheetNumber { get; }
    DateTime CreationDateTime { get; }
    string OutputFileName { get; }
  }

  public interface IPageEx : IPage
  {
    IDictionary<string, string> Properties { get; }
  }

  public interface IDocument
  {
    int Number { get; }
    DateTime CreationDateTime { get; }
    int IndexDataCount { get; }
    Guid GetIndexDataId(int position);
    string GetIndexDataLabel(int position);
    string GetIndexDataValue(int position);
    string GetIndexDataValue(string label);
    int PageCount { get; }
    IPage GetPage(int pageNumber);
  }

  public interface IBatch
  {
    string Name { get; }
    DateTime CreationDateTime { get; }
    int DocumentCount { get; }
    int FirstDocumentNumber { get; }
    int LastDocumentNumber { get; }
    int IndexFieldCount { get; }
    IDocument GetDocument(int docNumber);
    IIndexField GetIndexField(int position);
  }

  public interface IBatchEx : IBatch
  {
    int BitonalImagesCount { get; }
    int ColorImagesCount { get; }
    int GrayscaleImagesCount { get; }
    int ManuallyDeletedPagesCount { get; }
    int TotalImagesCount { get; }
    int TotalPagesCount { get; }
    int VRSDeletedPagesCount { get; }
  }

  public interface IJob
  {
    string JobPath { get; }
    IIndexField[] IndexFields { get; }
    int BatchCount { get; }
    IBatch GetBatch(string batchName);
  }

  public interface IExporter
  {
    Guid Id { get; }
    string Name { get; }
    string Description { get; }
    string DefaultExtension { get; }
    bool IsCustomizable { get; }
    void DeserializeSettings(Stream input);
    void SerializeSettings(Stream output);
    void Setup(IDictionary<string, string> releaseData);
  }

  public interface IExporterEx : IExporter
  {
    void Setup(IDictionary<string, string> releaseData, IList<IDocument> documents);
  }

  public interface IDocumentOutputConverter
  {
    void Convert(IDocument document, string outputFileName);
  }

  public interface IPageOutputConverter
  {
    void Convert(IPage page, string outputFileName);
  }

  public interface IReleaseScript2
  {
    Guid Id { get; }
    string Name { get; }
    string Description { get; }
    ReleaseMode WorkingMode { get; }
    bool IsSupported(ReleaseMode mode);
    void DeserializeSettings(Stream input);
    void SerializeSettings(Stream output);
    void CustomizeSettings(IList<IExporter> exporters, IJob job, IApplication licenseData);
    void Setup(IList<IExporter> exporters, IJob job, IDictionary<string, string> releaseData, IApplication licenseData);
    object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData, IApplication licenseData);
    object StartBatch(IBatch batch);
    void Release(IDocument document);
    void EndBatch(IBatch batch, object handle, ReleaseResult result);
    void EndRelease(object handle, ReleaseResult result);
    object StartDocument(IDocument doc);
    void Release(IPage page);
    void EndDocument(IDocument doc, object handle, ReleaseResult result);
    void Setup(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData);
    object StartRelease(IList<IExporter> exporters, IIndexField[] indexFields, IDictionary<string, string> releaseData);
  }
}
