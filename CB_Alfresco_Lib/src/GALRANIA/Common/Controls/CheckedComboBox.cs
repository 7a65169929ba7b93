using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// multiselect combobox
/// </summary>

namespace GALRANIA.Common.Controls
{
	/// <summary>
	/// Thin wrapper that lets callers add entries to the hidden checked list through the combo
	/// box's Items property, while the base combo box items hold only the summary text.
	/// </summary>
	public class CheckedItemCollection
	{
		private readonly CheckedListBox m_ListBox;

		public CheckedItemCollection(CheckedListBox listBox)
		{
			m_ListBox = listBox;
		}

		public void AddRange(object[] values)
		{
			m_ListBox.Items.AddRange(values);
		}
	}

	public class CheckedComboBox : ComboBox
	{
		public CheckedItemCollection Items { get; }

		/// <summary>
		/// Packs the check states into a bit mask, item 0 in the lowest bit; for example items 0
		/// and 2 checked gives 1 + 4 = 5. More than 31 items overflow the int.
		/// </summary>
		public int ListChecked()
		{
			var value = 0;
			var power = 1;
			for (var i = 0; i < m_ListBox.Items.Count; i++)
			{
				if (m_ListBox.GetItemChecked(i))
				{
					value += power;
				}
				power *= 2;
			}
			return value;
		}

		/// <summary>
		/// Inverse of ListChecked: bit i sets item i, so 5 checks items 0 and 2 and clears the
		/// rest. Bits beyond the item count are ignored.
		/// </summary>
		public void CheckList(int value)
		{
			for (var i = 0; i < m_ListBox.Items.Count; i++)
			{
				m_ListBox.SetItemChecked(i, (1 == value % 2));
				value /= 2;
			}
		}

		private readonly string m_ExpressVer;
		private readonly ToolStripDropDown m_DropDown;
		private readonly CheckedListBox m_ListBox;
		private DateTime m_LastDropDownClosed = DateTime.MinValue;

		public CheckedComboBox()
		{
			// ExpressSDK 3.4 uses directx to override drawing of DropDown and doesn't display a scrollbar.
			m_ExpressVer = Utilities.ExpressVer();

			m_ListBox = new CheckedListBox
				{
					BorderStyle = BorderStyle.None,
					CheckOnClick = true,
					AutoSize = true
				};
			m_ListBox.ItemCheck += listBox_ItemCheck;

			m_DropDown = new ToolStripDropDown
				{
					Padding = new Padding(0),
					AutoSize = true
				};
			m_DropDown.VisibleChanged += dropDown_VisibleChanged;
			m_DropDown.Items.Add(new ToolStripControlHost(m_ListBox) { Margin = new Padding(1) });

			// A one-pixel native drop-down keeps the base list out of sight so that only the tool
			// strip drop-down with the check boxes appears.
			DropDownHeight = 1;
			DropDownWidth = 1;
			if ("3.3" == m_ExpressVer)
			{
				DropDownStyle = ComboBoxStyle.DropDownList;
			}

			Click += checkedComboBox_Click;
			// Assigned after the list box exists, because the collection holds a reference to it.
			Items = new CheckedItemCollection(m_ListBox);
		}

		private void listBox_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			// as far as is known, the item check event is called before the check state changes
			// display is the check state of all items after the change is complete
			var names = new List<string>();
			for (var i = 0; i < m_ListBox.Items.Count; i++)
			{
				// if this is the item being changes, test the new value
				if (e.Index == i)
				{
					if (CheckState.Checked == e.NewValue)
					{
						names.Add(m_ListBox.Items[i].ToString());
					}
				}
				else if (m_ListBox.GetItemChecked(i))
				{
					names.Add(m_ListBox.Items[i].ToString());
				}
			}
			// The base list always holds exactly one item, the joined names or "None", so the
			// displayed text matches an item even in DropDownList style.
			var text = names.Count == 0 ? "None" : String.Join(", ", names.ToArray());
			base.Items.Clear();
			base.Items.Add(text);
			base.Text = text;
		}

		protected override void OnDropDown(EventArgs e)
		{
			// clicking on the control causes the dropdown to close but the dropdown visibility does not
			// change until after the click has been processed and the OnClick event closes the dropdown;
			// this check requires a distinct double click to dismiss the dropdown
			if (!m_DropDown.Visible)
			{
				// A drop-down request within 100 ms of the popup hiding is taken as the click that
				// closed it, so Esc cancels the native drop-down instead of reopening the popup.
				if (100d > (DateTime.Now - m_LastDropDownClosed).TotalMilliseconds)
				{
					SendKeys.Send("{Esc}");
				}
				else
				{
					// Auto sizing is switched off so the explicit sizes below take effect. The
					// height fits every item plus 2 pixels of border, and the width is the combo
					// box width less 2.
					m_ListBox.AutoSize = m_DropDown.AutoSize = m_DropDown.Items[0].AutoSize = false;
					var ccbLocation = RectangleToScreen(ClientRectangle);
					m_ListBox.Width = Size.Width - 2;
					m_DropDown.Size = new Size(Size.Width, 2 + (m_ListBox.ItemHeight * m_ListBox.Items.Count));
					m_DropDown.Show(new Point(ccbLocation.X, ccbLocation.Y + Size.Height));
				}
			}
			base.OnDropDown(e);
		}

		private void checkedComboBox_Click(object sender, EventArgs e)
		{
			// capture focus so programmatic control (enter to do export) is not confused
			m_ListBox.Focus();
		}

		private void dropDown_VisibleChanged(object sender, EventArgs e)
		{
			// keep track of when the dropdown was closed to keep the double click from opening the dropdown
			// when in fact a close operation was being requested
			m_LastDropDownClosed = DateTime.Now;
		}

		protected override void Dispose(bool disposing)
		{
			// the pop-up is a window of its own, not a child control, so it goes with the combo box
			if (disposing)
			{
				m_DropDown.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
