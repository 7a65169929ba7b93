/*
 * Holds the settings of an export connector that uploads converted documents to an Alfresco
 * repository. It reads and writes these settings in a versioned binary layout, edits them through
 * a setup dialog, and drives the export itself. The host is expected to call StartRelease once,
 * then StartBatch for each batch, Release for each document, and finally EndRelease. StartRelease
 * fills in the converter, content type, aspects and activation state that Release depends on. One
 * AlfrescoConnector instance is shared by all these calls: it is opened in StartRelease and closed
 * in EndRelease, in CustomizeSettings, or when StartRelease fails.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Linq;

namespace CB_Alfresco_Lib
{
    public class AlfrescoSettings
    {
        /// <summary>
        /// Demonstration-mode ceiling on documents per batch, checked in StartBatch.
        /// </summary>
        private const int MaxiDocuments = 10;
        /// <summary>
        /// Demonstration-mode ceiling on pages per batch, checked in StartBatch; also reused as the
        /// timeout value for settings versions 0 and 1 and for the fallback defaults.
        /// </summary>
        private const int MaxiPages = 100;

        /// <summary>
        /// Single connection reused across the whole release; Open and Close are both called on
        /// this same instance.
        /// </summary>
        private readonly Alfresco.AlfrescoConnector m_Connector = new Alfresco.AlfrescoConnector();

        /// <summary>
        /// Set in StartRelease from the activation check; false switches StartBatch to the
        /// demonstration limits and makes Release wrap each document in StampedDocument.
        /// </summary>
        private bool m_Activated;
        /// <summary>
        /// Exporter whose Id equals FileType, chosen in StartRelease and cleared in
        /// CustomizeSettings; Release needs it set, so StartRelease must run first.
        /// </summary>
        private GALRANIA.Interfaces.ICbExporter m_FileTypeConverter;
        /// <summary>
        /// Alfresco content type resolved from the ContentType text in StartRelease and passed to
        /// every upload.
        /// </summary>
        private Alfresco.ContentType m_ExportContentType;
        /// <summary>
        /// Aspects fetched for AspectIds in StartRelease; an empty array when none are configured.
        /// </summary>
        private Alfresco.Aspect[] m_ExportAspects;

        public string Label
        {
            get { return "Alfresco"; }
        }

        public static string ConnectorDescription
        {
            get { return "Export to Alfresco"; }
        }

        /// <summary>
        /// Persisted settings; Serialize writes them for version 101, and the setup dialog reads
        /// and writes the same set.
        /// </summary>
        internal string Url;    
        internal bool Connected;
        internal string UserName;
        internal string Password;
        internal AuthorizationMode Authorization;
        internal TlsVersion SslAllowedVersions;
        internal bool NoChunk;
        /// <summary>
        /// Value kept for stored versions that carry no chunk size; the fallback defaults use 1024
        /// * 1024 instead.
        /// </summary>
        internal int ChunkSize = 65536;
        internal int Timeout;
        internal bool CheckOut;
        internal bool Log;
        internal Guid FileType;
        internal string Repository;
        internal string DocumentName;
        internal string Description;
        internal string ContentType;
        internal string[] AspectIds;
        internal Dictionary<string, string> IndexFieldMapping;
        internal string DateFormat;

        public AlfrescoSettings()
        {
        }

        /// <summary>
        /// Wraps the stream in a Deserializer that is disposed once the constructor has finished
        /// reading.
        /// </summary>
        public static AlfrescoSettings Deserialize(Stream input)
        {
            using (var reader = new GALRANIA.Common.Deserializer(input))
                return new AlfrescoSettings(reader);
        }

        /// <summary>
        /// Reads a version number and then the fields that version stored, in stored order. Fields
        /// a version lacks keep the defaults assigned first. Any exception, including the one
        /// thrown for an unknown version, replaces the settings with the fallback defaults in the
        /// catch block.
        /// </summary>
        public AlfrescoSettings(GALRANIA.Common.Deserializer reader)
        {
            // Defaults for versions that stored no aspects, no TLS choice or no chunk size: TLS is
            // stored only from version 7 on, chunk size only in versions 100 and 101.
            AspectIds = new string[0];
            IndexFieldMapping = new Dictionary<string, string>();
            SslAllowedVersions = TlsVersion.SSL30 | TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12;
            ChunkSize = 65536;

            try {
                // Versions 100 and 101 share one layout, except that 101 adds CheckOut after
                // Timeout.
                int version = reader.ReadInt32();
                switch (version)
                {
                    default: 
                        {
                            throw new Exception(Label + ": Deserialization: Unexpected version.");
                        }
                    // Current layout; it must match Serialize field by field, since the stream
                    // carries no field names.
                    case 101:
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadPassword();
                            Authorization = (AuthorizationMode)reader.ReadInt32();
                            SslAllowedVersions = (TlsVersion)reader.ReadInt32();
                            NoChunk = reader.ReadBoolean();
                            ChunkSize = reader.ReadInt32();
                            Timeout = reader.ReadInt32();
                            CheckOut = reader.ReadBoolean();
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            AspectIds = reader.ReadArrayString();
                            // Number of key/value pairs that follow; a duplicate key makes Add
                            // throw, which ends in the catch block and resets the settings to
                            // defaults.
                            int limit = reader.ReadInt32();
                            for(int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = reader.ReadString();
                        } break;
                    // Same as 101 without CheckOut, which stays false.
                    case 100:
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadPassword();
                            Authorization = (AuthorizationMode)reader.ReadInt32();
                            SslAllowedVersions = (TlsVersion)reader.ReadInt32();
                            NoChunk = reader.ReadBoolean();
                            ChunkSize = reader.ReadInt32();
                            Timeout = reader.ReadInt32();
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            AspectIds = reader.ReadArrayString();
                            int limit = reader.ReadInt32();
                            for (int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = reader.ReadString();
                        } break;
                    // Authorization is derived from a protocol GUID through the DeprecatedProtocol
                    // setter; chunk size is not stored and stays 65536.
                    case 7:
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadPassword();
                            DeprecatedProtocol = reader.ReadGuid();
                            SslAllowedVersions = (TlsVersion)reader.ReadInt32();
                            Timeout = reader.ReadInt32();
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            AspectIds = reader.ReadArrayString();
                            int limit = reader.ReadInt32();
                            for (int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = reader.ReadString();
                            NoChunk = reader.ReadBoolean(); NoChunk = false; // ignore usechunk parameter; disable it for this protocol version
                        } break;
                    // Like version 7 but without the TLS setting, which keeps the default assigned
                    // above.
                    case 6: 
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadPassword();
                            DeprecatedProtocol = reader.ReadGuid();
                            Timeout = reader.ReadInt32();
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            AspectIds = reader.ReadArrayString();
                            int limit = reader.ReadInt32();
                            for (int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = reader.ReadString();
                            NoChunk = reader.ReadBoolean(); NoChunk = false; // ignore usechunk parameter; disable it for this protocol version
                        } break;
                    // Like version 6 but without aspects, so AspectIds stays an empty array.
                    case 5: 
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadPassword();
                            DeprecatedProtocol = reader.ReadGuid();
                            Timeout = reader.ReadInt32();
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            int limit = reader.ReadInt32();
                            for (int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = reader.ReadString();
                            NoChunk = reader.ReadBoolean();
                            NoChunk = false; // ignore usechunk parameter; disable it for this protocol version
                        } break;
                    // Like version 5 but without the chunking flag, so NoChunk stays false.
                    case 4:
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadPassword();
                            DeprecatedProtocol = reader.ReadGuid();
                            Timeout = reader.ReadInt32();
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            int limit = reader.ReadInt32();
                            for (int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = reader.ReadString();
                        } break;
                    // No protocol GUID is stored, so Authorization keeps the enum's default value.
                    case 3: 
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadPassword();
                            Timeout = reader.ReadInt32();
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            int limit = reader.ReadInt32();
                            for (int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = reader.ReadString();
                        } break;
                    // No date format is stored; YYYYMMDD is assigned.
                    case 2: 
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadPassword();
                            Timeout = reader.ReadInt32();
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            int limit = reader.ReadInt32();
                            for (int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = "YYYYMMDD";
                        } break;
                    // No timeout is stored; MaxiPages (100) is used as the timeout.
                    case 1: 
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadPassword();
                            Timeout = MaxiPages;
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            int limit = reader.ReadInt32();
                            for(int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = "YYYYMMDD";
                        } break;
                    // Password is read with ReadString instead of ReadPassword, unlike every later
                    // version.
                    case 0:
                        {
                            Url = reader.ReadString();
                            Connected = reader.ReadBoolean();
                            UserName = reader.ReadString();
                            Password = reader.ReadString();
                            Timeout = MaxiPages;
                            Log = reader.ReadBoolean();
                            FileType = reader.ReadGuid();
                            Repository = reader.ReadString();
                            DocumentName = reader.ReadString();
                            Description = reader.ReadString();
                            ContentType = reader.ReadString();
                            int limit = reader.ReadInt32();
                            for(int i = 0; i < limit; ++i)
                                IndexFieldMapping.Add(reader.ReadString(), reader.ReadString());
                            DateFormat = "YYYYMMDD";
                        } break;
                }
            }
            catch (Exception)	// exception : default : no, or deprecated settings
            {
                // Fallback defaults used when reading fails or the version is unknown; ChunkSize
                // here is 1024 * 1024 = 1048576, not the 65536 of the field initializer.
                Url = "http://localhost:8080/alfresco";
                Connected = false;
                UserName = string.Empty;
                Password = string.Empty;
                Authorization = AuthorizationMode.Ticket;
                SslAllowedVersions = TlsVersion.SSL30 | TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12;
                NoChunk = false;
                ChunkSize = 1024 * 1024;
                Timeout = MaxiPages;
                CheckOut = false;
                Log = false;
                FileType = new Guid("{2B1F36CB-D295-45c4-85CB-11D743DFDBE4}");
                Repository = string.Empty;
                // Name template evaluated per document in Release by EvaluateDocumentName.
                DocumentName = "<BatchName>\"/\"<DocNumberWithZero[8]>";
                Description = string.Empty;
                ContentType = string.Empty;
                IndexFieldMapping = new Dictionary<string,string>();
                DateFormat = "YYYYMMDD";
            }  
        }
        /// <summary>
        /// Write-only bridge for versions 4 to 7: one specific GUID selects Ticket authorization,
        /// and every other GUID selects basic authentication.
        /// </summary>
        internal Guid DeprecatedProtocol
        {
        	set
        	{
        		Authorization = value == new Guid("{CBCD68F3-2586-4DF0-A370-7A9ABCA66485}") ? AuthorizationMode.Ticket : AuthorizationMode.BasicAuthentication;
        	}
        }

        /// <summary>
        /// Always writes the latest layout, version 101, so older settings take the new form once
        /// saved again. The writer is disposed when the using block ends.
        /// </summary>
        public void Serialize(Stream output)
        {
            using (var writer = new GALRANIA.Common.Serializer(output))
            {
                writer.Write(101);
                writer.Write(Url); 
                writer.Write(Connected);
                writer.Write(UserName);
                writer.WritePassword(Password);
                writer.Write((int)Authorization);
                writer.Write((int)SslAllowedVersions);
                writer.Write(NoChunk);
                writer.Write(ChunkSize);
                writer.Write(Timeout);
                writer.Write(CheckOut);
                writer.Write(Log);
                writer.Write(FileType);
                writer.Write(Repository);
                writer.Write(DocumentName);
                writer.Write(Description);
                writer.Write(ContentType);
                writer.Write(AspectIds);
                // The count precedes the pairs so the reader knows how many key and value strings
                // to consume.
                writer.Write(IndexFieldMapping.Count);
                foreach (KeyValuePair<string, string> kvp in IndexFieldMapping)
                {
                    writer.Write(kvp.Key);
                    writer.Write(kvp.Value);
                }
                writer.Write(DateFormat);
            }
        }

        /// <summary>
        /// Closes any open connection and forgets the converter, so the next StartRelease resolves
        /// both again; the arguments are not used.
        /// </summary>
        public void CustomizeSettings(List<GALRANIA.Interfaces.ICbExporter> exporters, GALRANIA.Interfaces.ICbJob job, GALRANIA.Interfaces.ICbApplication licenseData)
        {
            m_Connector.Close();
            m_FileTypeConverter = null;
        }

        /// <summary>
        /// Registers and saves the connector's license settings, then edits the settings in the
        /// setup dialog. Values are copied back only when the dialog returns OK, so Cancel leaves
        /// this object unchanged.
        /// </summary>
        public void Setup(string version, List<GALRANIA.Interfaces.ICbExporter> exporters, GALRANIA.Interfaces.ICbJob job, IDictionary<string, string> releaseData, GALRANIA.Interfaces.ICbApplication licenseData)
        {
            GALRANIA.Common.ExportConnectorSettings.CreateInstance(Label, licenseData.SerialNumber, GALRANIA.Common.Utilities.LicenseLevel(licenseData));
            GALRANIA.Common.ExportConnectorSettings.Instance.Save(); 
            
            string logDirectory = GALRANIA.Common.Utilities.GetSpecialName(GALRANIA.Common.Utilities.SpecialName.ExportLogDirectory, Label);
            
            // Log is handed to the dialog's constructor instead of through a property, but is read
            // back through dialog.Log.
            using (var dialog = new CB_Alfresco_Lib.Dialogs.SetupDialog(version, logDirectory, Log, exporters, job, releaseData, licenseData))
            {
                dialog.Url = Url;
                dialog.UserName = UserName;
                dialog.Password = Password;
            	dialog.Authorization = Authorization;
            	dialog.SslAllowedVersions = SslAllowedVersions;
            	dialog.NoChunk = NoChunk;
                dialog.ChunkSize = ChunkSize;
                dialog.Timeout = Timeout;
                dialog.CheckOut = CheckOut;
                dialog.FileType = FileType;
                dialog.Repository = Repository;
                dialog.DocumentName = DocumentName;
                dialog.Description = Description;
                dialog.ContentType = ContentType;
                dialog.AspectIds = AspectIds;
                dialog.IndexFieldMapping = IndexFieldMapping;
                dialog.DateFormat = DateFormat;

                // The stored Connected flag is passed in, and on OK the dialog's Connected value
                // replaces it.
                if (DialogResult.OK == dialog.ShowDialog(Connected))
                {
                    Url = dialog.Url;
                    Connected = dialog.Connected;
                    UserName = dialog.UserName;
                    Password = dialog.Password;
                    Authorization = dialog.Authorization;
                    SslAllowedVersions = dialog.SslAllowedVersions;
                    NoChunk = dialog.NoChunk;
                    ChunkSize = dialog.ChunkSize;
                    Timeout = dialog.Timeout;
                    CheckOut = dialog.CheckOut;
                    Log = dialog.Log;
                    FileType = dialog.FileType;
                    Repository = dialog.Repository;
                    DocumentName = dialog.DocumentName;
                    Description = dialog.Description;
                    ContentType = dialog.ContentType;
                    AspectIds = dialog.AspectIds;
                    IndexFieldMapping = dialog.IndexFieldMapping;
                    DateFormat = dialog.DateFormat;
                }
            }	// Dispose of dialog
        }

        private GALRANIA.Interfaces.ICbIndexField[] m_IndexFields;

        /// <summary>
        /// Prepares a release. It checks activation, opens the temporary directory, validates the
        /// required settings and finds the converter. It then opens the Alfresco connection and
        /// resolves the content type, aspects and index field mapping. If anything after the
        /// connection opens throws, the finally block closes it again. Whenever no exception
        /// escapes, the return value is true.
        /// </summary>
        public object StartRelease(List<GALRANIA.Interfaces.ICbExporter> exporters, GALRANIA.Interfaces.ICbIndexField[] indexFields, IDictionary<string, string> releaseData, GALRANIA.Interfaces.ICbApplication licenseData)
        {
            GALRANIA.Common.ExportConnectorSettings.CreateInstance(Label, licenseData.SerialNumber, GALRANIA.Common.Utilities.LicenseLevel(licenseData));
            m_Activated = GALRANIA.Common.ExportConnectorSettings.Instance.CheckActivated();

            // Kept for the mapping check below; Release reads index values from each document
            // instead.
            m_IndexFields = indexFields;

            GALRANIA.Common.TempDirectory.Open(Label, 899999999);	// 900, -1
            
            // These checks run before any connection is opened.
            if (Repository == string.Empty)
                throw new Exception("No repository selected in the export setup dialog box.");
            if (DocumentName == string.Empty)
                throw new Exception("No document name defined in the export setup dialog box.");

            string logDirectory = string.Empty;
            // An empty log directory is passed to Open when logging is off.
            if (Log)
                logDirectory = GALRANIA.Common.Utilities.GetSpecialName(GALRANIA.Common.Utilities.SpecialName.ExportLogDirectory, Label);

            // find file type converter
            foreach (GALRANIA.Interfaces.ICbExporter exporter in exporters)
                if (exporter.Id == FileType)
                {
                    // The first exporter whose Id matches FileType is used.
                    m_FileTypeConverter = exporter;
                    break;
                }

            if (m_FileTypeConverter == null)
                throw new Exception("Cannot find file type converter.");

            // open alfresco connection
            m_Connector.Open(logDirectory, new Uri(Url), UserName, Password, Authorization, SslAllowedVersions, Timeout);
            
            bool succeeded = false;
            try
            {
                // get content type
                m_ExportContentType = null;
                try
                {
                    // ContentType is expected in the form "label (id)". For example, "Invoice
                    // (my:invoice)" splits into "Invoice" and "my:invoice)", and removing ")"
                    // gives "my:invoice". Any other shape, or any lookup error, leaves the type
                    // null for the fallback below.
                    string[] parts = ContentType.Replace(" (", "\t").Split('\t');
                    if (parts.Length == 2)
                        m_ExportContentType = m_Connector.GetContentType(parts[1].Replace(")", ""));
                }
                catch (Exception)
                {
                }
                // Fallback: compares the whole ContentType text with each content type's ToString,
                // and the first match wins.
                if (m_ExportContentType == null)
                    m_ExportContentType = m_Connector.GetContentTypes().FirstOrDefault(ct => ContentType == ct.ToString());
                if(m_ExportContentType == null)
                    throw new Exception(string.Format("Content type '{0}', as defined in the setup dialog box, does not exist.", ContentType));

                // get index fields
                List<Alfresco.IndexField> indexFieldsFound = new List<Alfresco.IndexField>(m_Connector.GetIndexFields(m_ExportContentType.Xml, true));
                // Index fields of each configured aspect are added to those of the content type,
                // so a mapping may target either.
                List<Alfresco.Aspect> aspectsFound = new List<Alfresco.Aspect>();
                if (AspectIds.Length != 0)
                {
                    foreach (Alfresco.Aspect aspect in m_Connector.GetAspects(AspectIds))
                    {
                        aspectsFound.Add(aspect);
                        indexFieldsFound.AddRange(m_Connector.GetIndexFields(aspect.Xml, true));                  
                    }
                }
                
                // check index field mapping is a subset of found index fields
                succeeded = true;
                // Only mappings with a non-empty value are checked. Each key must be an Alfresco
                // index field id, and each value must equal a host index field label under
                // case-sensitive string.Compare. An empty mapping leaves succeeded true.
                foreach (var kvp in IndexFieldMapping.Where( x => !string.IsNullOrEmpty(x.Value)))
                {
                    succeeded = indexFieldsFound.Any((indexField) => (kvp.Key == indexField.Id));
                    if (!succeeded)
                        throw new Exception("Invalid 'Index Fields' mapping. See in the export setup dialog box.");
                    succeeded = m_IndexFields.Any((indexField) => (0 == string.Compare(indexField.Label, kvp.Value)));
                    if (!succeeded)
                        throw new Exception(string.Format("Express index field '{0}', as defined in the export setup dialog box, does not exist.", kvp.Value));
                }
                
                m_ExportAspects = aspectsFound.ToArray();

            } finally
            {
            	// Closes the connection only on failure; on success it stays open for Release
            	// until EndRelease.
            	if (!succeeded)
            		m_Connector.Close();
            }

            return true;
        }

        GALRANIA.Interfaces.ICbBatch m_Batch;
        DateTime m_ExportStart;

        /// <summary>
        /// Stores the batch and its start time for document name evaluation in Release. Without
        /// activation, a batch of more than 10 documents or more than 100 pages is refused; for
        /// example, 5 documents with 120 pages throws because 100 &lt; 120. When an activation code
        /// exists, the user must answer Yes, or the batch is cancelled.
        /// </summary>
        public object StartBatch(GALRANIA.Interfaces.ICbBatch batch)
        {
            m_Batch = batch;
            m_ExportStart = DateTime.Now;
            
            if (!m_Activated)
            {
                // Prefix added to both messages when the activation code has expired.
                string demoMode = GALRANIA.Common.ExportConnectorSettings.Instance.IsExpired ? "Your Activation Code has expired. " : "";
                if (MaxiDocuments < batch.DocumentCount || MaxiPages < batch.PageCount)
                {
                    string demoMessage = string.Format("You are currently running in demonstration mode, only batches containing up to {0} documents or a total of {1} images can be exported." + Environment.NewLine + "Please delete some documents or images and try again.", MaxiDocuments, MaxiPages);
                    // The hint about activating is added only when ExpressId is set.
                    string supportMessage = string.IsNullOrEmpty(GALRANIA.Common.ExportConnectorSettings.Instance.ExpressId) ? "" : Environment.NewLine + "To switch the selected export connector to production mode, click 'Activate...' in the export setup dialog.";
                    throw new Exception(demoMode + demoMessage + supportMessage);
                }

                string promptToContinue = string.Format("Do you want to export batch {0}?", batch.Name);
                if (!string.IsNullOrEmpty(GALRANIA.Common.ExportConnectorSettings.Instance.ActivationCode))
                    if (DialogResult.Yes != MessageBox.Show(demoMode + "You are currently running in demonstration mode, a stamp may be applied to some or all images." + Environment.NewLine + Environment.NewLine + promptToContinue, Label, MessageBoxButtons.YesNo))
                        throw new Exception("Export cancelled by user.");
            }

            return null;
        }

        List<string> m_IndexFieldValues;

        /// <summary>
        /// Converts one document to a temporary file, builds its Alfresco path and metadata, and
        /// uploads it. It relies on StartRelease and StartBatch having set the converter, content
        /// type, aspects, batch and start time.
        /// </summary>
        public void Release(GALRANIA.Interfaces.ICbDocument doc)
        {
            // get file name
        	GALRANIA.Interfaces.ICbDocument stampedDoc = m_Activated ? doc : new GALRANIA.Common.StampedDocument(doc);

            // The temporary file takes the converter's default extension, which also selects the
            // MIME type for the upload.
            string fileName = GALRANIA.Common.TempDirectory.NewShortFileName("." + m_FileTypeConverter.DefaultExtension);

            // convert document
            m_FileTypeConverter.Convert(stampedDoc, fileName);
            
            // get document name and description
            string description = string.Empty;
            string documentName;
            try
            {
                // Collects every index value in document order for the name template. The
                // description comes from the index field whose label equals Description (the last
                // such field if several match) and stays empty if none does.
                m_IndexFieldValues = new List<string>();
                for (int indexField = 0; indexField < stampedDoc.IndexDataCount; ++indexField)
                {
                    string indexFieldValue = stampedDoc.GetIndexDataValue(indexField);
                    if (Description == stampedDoc.GetIndexDataLabel(indexField))
                        description = indexFieldValue;
                    m_IndexFieldValues.Add(indexFieldValue);
                }
                // The path is Repository, a slash, then the evaluated template; for example,
                // Repository "Archive" with an evaluated name "Doc1" gives "Archive/Doc1".
                documentName = string.Format("{0}/{1}", Repository, EvaluateDocumentName.Instance.Evaluate(DocumentName, m_Batch.Name, m_ExportStart, stampedDoc.Number, stampedDoc.PageCount, DateTime.Now, m_IndexFieldValues));
            }
            catch (Exception)               
            {
                // Any failure while reading index values or evaluating the template is reported as
                // this one message, and the original exception is not kept.
                throw new Exception("Invalid document name.");
            }

            // get index fields and values mapping
            Dictionary<string, string> indexFields = new Dictionary<string, string>();
            // Maps Alfresco field ids to this document's values, looked up by host index label; a
            // null value skips that field, so it is not sent.
            foreach (var kvp in IndexFieldMapping.Where(x => !string.IsNullOrEmpty(x.Value)))
            {
                string value = stampedDoc.GetIndexDataValue(kvp.Value);
                if (value != null)
                    indexFields.Add(kvp.Key, value);
            }

            // upload file to alfresco
            m_Connector.UploadFile(fileName, m_ExportContentType, m_ExportAspects, documentName, GALRANIA.Common.Mime.Type(Path.GetExtension(fileName)), description, indexFields, DateFormat, NoChunk, ChunkSize, CheckOut);
        }

        /// <summary>
        /// Has no body; cleanup happens in EndRelease.
        /// </summary>
        public void EndBatch(bool succeeded)
        {
        }

        /// <summary>
        /// Closes the connection, then the temporary directory; the finally block still closes the
        /// directory when closing the connection throws.
        /// </summary>
        public void EndRelease(bool succeeded)
        {
            try
            {
                m_Connector.Close();
            }
            finally
            {
                GALRANIA.Common.TempDirectory.Close();
            }
        }
    }
}
