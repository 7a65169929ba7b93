/*
 * Supplies the label, option list and syntax rule used when a date-format text is edited, such as
 * the YYYYMMDD default of the settings. All of this goes through one shared instance of an
 * EvaluateText subclass, which returns no tag values.
 */
namespace CB_Alfresco_Lib
{
    class EvaluateDateFormat: GALRANIA.Common.EvaluateText
    {

        /// <summary>
        /// Created on the first read of Instance and then reused.
        /// </summary>
        private static EvaluateDateFormat m_Instance = null;

        /// <summary>
        /// Option table returned by Options: a Clear entry, an entry whose texts are all empty, the
        /// single-character wildcard, the day, month and year tokens, and three full date orders,
        /// the last of which equals the YYYYMMDD default.
        /// </summary>
        private static readonly GALRANIA.Common.EvaluateOption[] m_EvaluateOptions = new GALRANIA.Common.EvaluateOption[] {
            new GALRANIA.Common.EvaluateOption(string.Empty, string.Empty, "Clear",                               string.Empty,   string.Empty,   string.Empty, true),
            new GALRANIA.Common.EvaluateOption(string.Empty, string.Empty, string.Empty,                          string.Empty,   string.Empty,   string.Empty),
            new GALRANIA.Common.EvaluateOption(string.Empty, string.Empty, "? - Any character",                   "?",            string.Empty,   string.Empty, true),
            new GALRANIA.Common.EvaluateOption(string.Empty, string.Empty, "DD - Day of month (01 - 28/29/30/31)",      "DD",   string.Empty,   string.Empty, true),
            new GALRANIA.Common.EvaluateOption(string.Empty, string.Empty, "MM - Month (01 - 12)",                "MM",           string.Empty,   string.Empty, true),
            new GALRANIA.Common.EvaluateOption(string.Empty, string.Empty, "YYYY - Year (full)",                  "YYYY",         string.Empty,   string.Empty, true),
            new GALRANIA.Common.EvaluateOption(string.Empty, string.Empty, "DDMMYYYY - Date",                     "DDMMYYYY",     string.Empty,   string.Empty, true),
            new GALRANIA.Common.EvaluateOption(string.Empty, string.Empty, "MMDDYYYY - Date",                     "MMDDYYYY",     string.Empty,   string.Empty, true),
            new GALRANIA.Common.EvaluateOption(string.Empty, string.Empty, "YYYYMMDD - Date",                     "YYYYMMDD",     string.Empty,   string.Empty, true)
        };


        internal override string Label()
        {
            return "Date Format";
        }

        internal override GALRANIA.Common.EvaluateOption[] Options()
        {
            return m_EvaluateOptions;
        }

        /// <summary>
        /// Date-format texts are checked with the UnixPath rule.
        /// </summary>
        internal override Syntax SyntaxCheck()
        {
            return Syntax.UnixPath;
        }

        /// <summary>
        /// Creates the instance on the first read and returns that same one afterwards.
        /// </summary>
        internal static EvaluateDateFormat Instance
        {
            get
            {
                if (m_Instance == null)
                    m_Instance = new EvaluateDateFormat();
                return m_Instance;
            }
        }

        /// <summary>
        /// Returns null for every tag, whatever allowAllFields is.
        /// </summary>
        internal override string OptionValue(string tag, bool allowAllFields)
        {
            return null;
        }
    }
}
