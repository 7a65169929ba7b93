using System;
using System.Text;
using System.Windows.Forms;

namespace GALRANIA.Common
{
	/// <summary>
	/// An expression is a sequence of &lt;Tag&gt; and "literal" parts, e.g. &lt;BatchName&gt;"/"&lt;DocNumber&gt;;
	/// each tag is replaced by OptionValue, and the result must keep the syntax the class declares.
	/// </summary>
	public abstract class EvaluateText
	{
		public enum Syntax
		{
			UnixPath
		}

		internal abstract string Label();

		internal abstract EvaluateOption[] Options();

		internal abstract Syntax SyntaxCheck();

		/// <summary>
		/// The value of a tag, or null when the tag is unknown.
		/// </summary>
		internal abstract string OptionValue(string tag, bool allowAllFields);

		internal string Evaluate(string expression, bool allowAllFields)
		{
			var result = new StringBuilder();
			for (var i = 0; i < expression.Length; )
			{
				var end = -1;
				if ('<' == expression[i] || '"' == expression[i])
				{
					end = expression.IndexOf('<' == expression[i] ? '>' : '"', i + 1);
				}
				if (-1 == end)
				{
					throw new Exception(string.Format("{0}: unexpected text at position {1}.", Label(), i + 1));
				}
				var part = expression.Substring(i + 1, end - i - 1);
				if ('"' == expression[i])
				{
					result.Append(part);
				}
				else
				{
					var value = OptionValue(part, allowAllFields);
					if (null == value)
					{
						throw new Exception(string.Format("{0}: unknown tag <{1}>.", Label(), part));
					}
					result.Append(value);
				}
				i = end + 1;
			}
			if (!IsValid(result.ToString(), SyntaxCheck()))
			{
				throw new Exception(string.Format("{0}: invalid result '{1}'.", Label(), result));
			}
			return result.ToString();
		}

		internal static bool IsValid(string text, Syntax syntax)
		{
			// UnixPath: '/' separated names, none empty, without characters a repository refuses
			foreach (var name in text.Split('/'))
			{
				if (0 == name.Trim().Length || -1 != name.IndexOfAny("\"*\\<>?:|".ToCharArray()) || name.EndsWith("."))
				{
					return false;
				}
				foreach (var ch in name)
				{
					if (char.IsControl(ch))
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// The options as a menu whose items clear the text box or insert their text at its caret.
		/// </summary>
		internal ContextMenuStrip Menu(TextBox textBox)
		{
			var menu = new ContextMenuStrip();
			foreach (var option in Options())
			{
				var items = menu.Items;
				foreach (var group in new[] { option.Group, option.SubGroup })
				{
					if (!string.IsNullOrEmpty(group))
					{
						var found = items.Find(group, false);
						var parent = 0 < found.Length ? (ToolStripMenuItem)found[0] : new ToolStripMenuItem(group) { Name = group };
						if (0 == found.Length)
						{
							items.Add(parent);
						}
						items = parent.DropDownItems;
					}
				}
				if (0 == option.Text.Length)
				{
					items.Add(new ToolStripSeparator());
					continue;
				}
				var item = new ToolStripMenuItem(option.Text) { Enabled = option.Selectable };
				var insertion = option.Insertion;
				item.Click += (sender, e) =>
				{
					if (0 == insertion.Length)
					{
						textBox.Clear();
					}
					else
					{
						textBox.SelectedText = insertion;
					}
				};
				items.Add(item);
			}
			return menu;
		}
	}
}
