/*
 * Writes log text and XML files when a root folder is given, and does nothing otherwise. Each
 * instance claims the first unused numbered subfolder under the root for its run. Each file there
 * is named by a millisecond timestamp plus a caller label. Error files instead go into a named
 * folder directly under the root.
 */
namespace CB_Alfresco_Lib.Alfresco {
   using GALRANIA.Common;
   using System;
   using System.IO;
   using System.Xml;

   public class Log {
      public string Dir { get { return m_LogDir; } }

      readonly bool m_Log;
      readonly string m_Root;
      readonly string m_LogDir;

      /// <summary>
      /// With a null or empty root, logging stays off and Dir stays empty.
      /// </summary>
      internal Log(string root) {
         m_Root = string.Empty;
         m_LogDir = string.Empty;
         m_Log = !string.IsNullOrEmpty(root);
         if (m_Log) {
            m_Root = root;
            Directory.CreateDirectory(root);
            // For example, with 000 and 001 present, the loop creates 002; past 999 the names grow
            // to four digits.
            for (int i = 0; ; ++i) {
               m_LogDir = Path.Combine(root, string.Format("{0:D3}", i));
               if (!Directory.Exists(m_LogDir)) {
                  Directory.CreateDirectory(m_LogDir);
                  break;
               }
            }
         }
      }

      string FileName(string functionName) {
         // Two calls with the same label in the same millisecond share one file, which Write
         // appends to and Save overwrites.
         return Path.Combine(m_LogDir, string.Format("{0} {1}.txt", DateTime.Now.ToString("MM-dd-yyyy HH.mm.ss.fff"), functionName));
      }

      /// <summary>
      /// Unlike the run folder, the directory is joined to the root and created on demand.
      /// </summary>
      string FileName(string directory, string documentName) {
         var dir = Path.Combine(m_Root, directory);
         Utilities.CreateDirectory(dir);
         return Path.Combine(dir, string.Format("{0} {1}.txt", DateTime.Now.ToString("MM-dd-yyyy HH.mm.ss.fff"), documentName));
      }

      internal void Write(string functionName, string content) {
         if (m_Log) {
            StreamWriter logFile = File.AppendText(FileName(functionName));
            logFile.WriteLine(content);
            logFile.Close();
         }
      }

      internal void WriteError(string directory, string documentName, string content) {
         if (m_Log) {
            StreamWriter logFile = File.AppendText(FileName(directory, documentName));
            logFile.WriteLine(content);
            logFile.Close();
         }
      }

      internal void Save(XmlDocument batchXml, string functionName) {
         if (m_Log) {
            batchXml.Save(FileName(functionName));
         }
      }
   }
}
