// PLACEHOLDER, to be replaced by the real dialog.
namespace CB_Alfresco_Lib.Dialogs {
   using System;
   using System.Collections.Generic;
   using System.Windows.Forms;
   using GALRANIA.Interfaces;

   internal class SetupDialog : Form {
      internal SetupDialog(string version, string logDirectory, bool log, List<ICbExporter> exporters, ICbJob job, IDictionary<string, string> releaseData, ICbApplication licenseData) { }
      internal string Url, UserName, Password, Repository, DocumentName, Description, ContentType, DateFormat;
      internal AuthorizationMode Authorization;
      internal TlsVersion SslAllowedVersions;
      internal bool NoChunk, CheckOut;
      internal int ChunkSize, Timeout;
      internal Guid FileType;
      internal string[] AspectIds;
      internal Dictionary<string, string> IndexFieldMapping;
      internal bool Connected { get { return false; } }
      internal bool Log { get { return false; } }
      internal DialogResult ShowDialog(bool connected) { return ShowDialog(); }
   }
}
