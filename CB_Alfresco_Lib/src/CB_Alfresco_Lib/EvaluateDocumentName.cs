namespace CB_Alfresco_Lib
{
    using System;
    using System.Collections.Generic;
    using GALRANIA.Common;

    /// <summary>
    /// Evaluates the document name expression of the setup dialog for one document, e.g. the
    /// default &lt;BatchName&gt;"/"&lt;DocNumberWithZero[8]&gt; gives "Batch1/00000001".
    /// </summary>
    class EvaluateDocumentName: EvaluateText
    {
        /// <summary>
        /// The one shared instance. Evaluate keeps the document's values in its fields until the
        /// next call overwrites them.
        /// </summary>
        private static EvaluateDocumentName m_Instance = null;

        /// <summary>
        /// The order here is the menu order. The first entry inserts nothing, so it clears the
        /// expression; the second has no text and becomes a separator. Bracketed numbers such as
        /// [8] and [1] are sample values the user edits after inserting.
        /// </summary>
        private static readonly EvaluateOption[] m_EvaluateOptions = new EvaluateOption[] {
            new EvaluateOption(string.Empty, string.Empty, "Clear",                                   string.Empty,          string.Empty, string.Empty, true),
            new EvaluateOption(string.Empty, string.Empty, string.Empty,                              string.Empty,          string.Empty, string.Empty),
            new EvaluateOption(string.Empty, string.Empty, "\"Text\" - Literal text",                 "Text",                "\"",         "\"",         true),
            new EvaluateOption(string.Empty, string.Empty, "\"/\" - Folder separator",                "/",                   "\"",         "\"",         true),
            new EvaluateOption("Batch",      string.Empty, "BatchName - Batch name",                  "BatchName",           "<",          ">",          true),
            new EvaluateOption("Batch",      string.Empty, "ExportDate - Export start date (YYYYMMDD)", "ExportDate",        "<",          ">",          true),
            new EvaluateOption("Batch",      string.Empty, "ExportTime - Export start time (HHMMSS)", "ExportTime",          "<",          ">",          true),
            new EvaluateOption("Document",   string.Empty, "DocNumber - Document number",             "DocNumber",           "<",          ">",          true),
            new EvaluateOption("Document",   string.Empty, "DocNumberWithZero[8] - Document number with leading zeros", "DocNumberWithZero[8]", "<", ">", true),
            new EvaluateOption("Document",   string.Empty, "PageCount - Number of pages",             "PageCount",           "<",          ">",          true),
            new EvaluateOption("Document",   string.Empty, "IndexField[1] - Value of index field 1",  "IndexField[1]",       "<",          ">",          true),
            new EvaluateOption("Current",    string.Empty, "Date - Current date (YYYYMMDD)",          "Date",                "<",          ">",          true),
            new EvaluateOption("Current",    string.Empty, "Time - Current time (HHMMSS)",            "Time",                "<",          ">",          true)
        };

        private string m_BatchName;
        private DateTime m_ExportStart;
        private int m_DocNumber;
        private int m_PageCount;
        private DateTime m_Now;
        private IList<string> m_IndexFieldValues;

        internal override string Label()
        {
            return "Document Name";
        }

        internal override EvaluateOption[] Options()
        {
            return m_EvaluateOptions;
        }

        internal override Syntax SyntaxCheck()
        {
            return Syntax.UnixPath;
        }

        internal static EvaluateDocumentName Instance
        {
            get
            {
                if (m_Instance == null)
                    m_Instance = new EvaluateDocumentName();
                return m_Instance;
            }
        }

        /// <summary>
        /// The values are stored before evaluating because OptionValue reads them from the fields
        /// while the expression is parsed.
        /// </summary>
        internal string Evaluate(string expression, string batchName, DateTime exportStart, int docNumber, int pageCount, DateTime now, IList<string> indexFieldValues)
        {
            m_BatchName = batchName;
            m_ExportStart = exportStart;
            m_DocNumber = docNumber;
            m_PageCount = pageCount;
            m_Now = now;
            m_IndexFieldValues = indexFieldValues;
            return Evaluate(expression, true);
        }

        internal override string OptionValue(string tag, bool allowAllFields)
        {
            // "DocNumberWithZero[8]" becomes "DocNumberWithZero[8", then splits into
            // "DocNumberWithZero" and "8". That gives number 8 and the switch key
            // "DocNumberWithZero[]". A non-numeric index makes int.Parse throw.
            string[] parts = tag.TrimEnd(']').Split('[');
            // Tags without brackets get -1, which none of their cases reads.
            int number = parts.Length == 2 ? int.Parse(parts[1]) : -1;
            switch (parts.Length == 2 ? parts[0] + "[]" : tag)
            {
                case "BatchName": return m_BatchName;
                case "ExportDate": return m_ExportStart.ToString("yyyyMMdd");
                case "ExportTime": return m_ExportStart.ToString("HHmmss");
                case "DocNumber": return m_DocNumber.ToString();
                // "D8" pads 42 to "00000042". Longer numbers are not cut.
                case "DocNumberWithZero[]": return m_DocNumber.ToString("D" + number);
                case "PageCount": return m_PageCount.ToString();
                // Index fields are counted from 1 in the tag but from 0 in the list.
                case "IndexField[]": return Utilities.GetValue(m_IndexFieldValues, number - 1);
                case "Date": return m_Now.ToString("yyyyMMdd");
                case "Time": return m_Now.ToString("HHmmss");
            }
            // Null is what makes Evaluate report the tag as unknown.
            return null;
        }
    }
}
