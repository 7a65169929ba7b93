namespace GALRANIA.Common
{
	/// <summary>
	/// One entry of an expression menu: Text is shown, Prefix + Value + Suffix is inserted; an empty
	/// Text is a separator, an entry inserting nothing clears the expression. Entries with a Group
	/// (and SubGroup) go into that sub-menu; only Selectable entries can be clicked.
	/// </summary>
	public class EvaluateOption
	{
		public readonly string Group;
		public readonly string SubGroup;
		public readonly string Text;
		public readonly string Value;
		public readonly string Prefix;
		public readonly string Suffix;
		public readonly bool Selectable;

		public EvaluateOption(string group, string subGroup, string text, string value, string prefix, string suffix, bool selectable = false)
		{
			Group = group;
			SubGroup = subGroup;
			Text = text;
			Value = value;
			Prefix = prefix;
			Suffix = suffix;
			Selectable = selectable;
		}

		public string Insertion
		{
			get { return Prefix + Value + Suffix; }
		}
	}
}
