/*
 * Groups a message event-args type with a custom-drawn list control. MessageListBox keeps a plain
 * object list, paints each item as a fixed-height text row, and maps clicks to a row index.
 * SelectedIndex is the only selection state, and SelectedItem reads and writes through it.
 * Changing Items does not repaint; the scroll height catches up on the next paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.Licensing.LM
{
	/// <summary>
	/// A scrolling list of messages (one line each, its text drawn by the control) from which the
	/// user picks one.
	/// </summary>
	public static class ExListBox
	{
		public enum ParseMessageType
		{
			Info
		}

		/// <summary>One message: its kind, code, text and the object it is about.</summary>
		public class ParseMessageEventArgs : EventArgs
		{
			public ParseMessageEventArgs(ParseMessageType type, string code, string text, object source)
			{
				Type = type;
				Code = code;
				Text = text;
				Source = source;
			}

			public ParseMessageType Type { get; private set; }
			public string Code { get; private set; }
			public string Text { get; private set; }
			public object Source { get; private set; }

			public override string ToString()
			{
				return Text;
			}
		}

		public class MessageListBox : UserControl
		{
			List<object> items = new List<object>();
			int selectedIndex = -1;

			public MessageListBox()
			{
				DoubleBuffered = true;
				SetStyle(ControlStyles.Selectable, true);
			}

			public List<object> Items { get { return items; } }

			int RowHeight { get { return Font.Height + 6; } }

			public int SelectedIndex
			{
				get { return selectedIndex; }
				set
				{
					// Out-of-range values clear the selection instead of throwing: 5 with three
					// items gives -1.
					selectedIndex = (value >= 0 && value < items.Count) ? value : -1;
					Invalidate();
				}
			}

			public object SelectedItem
			{
				get { return selectedIndex >= 0 && selectedIndex < items.Count ? items[selectedIndex] : null; }
				set { SelectedIndex = value == null ? -1 : items.IndexOf(value); }
			}

			protected override void OnMouseDown(MouseEventArgs e)
			{
				base.OnMouseDown(e);
				Focus();
				// AutoScrollPosition.Y is zero or negative, so subtracting it adds the scrolled
				// height: scrolled 40 px, row height 20, a click at Y 10 gives (10 + 40) / 20 =
				// row 2. A click below the last row leaves the selection as it was.
				int index = (e.Y - AutoScrollPosition.Y) / RowHeight;
				if (index < items.Count)
					SelectedIndex = index;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);
				int height = items.Count * RowHeight;
				if (AutoScrollMinSize.Height != height)
					AutoScrollMinSize = new Size(AutoScrollMinSize.Width, height);
				for (int i = 0; i < items.Count; i++)
				{
					// Rows are at least as wide as the client area, so the highlight spans the
					// visible width.
					var row = new Rectangle(0, AutoScrollPosition.Y + i * RowHeight, Math.Max(ClientSize.Width, AutoScrollMinSize.Width), RowHeight);
					bool selected = i == selectedIndex;
					if (selected)
						e.Graphics.FillRectangle(SystemBrushes.Highlight, row);
					TextRenderer.DrawText(e.Graphics, Convert.ToString(items[i]), Font, new Rectangle(row.X + 4, row.Y, row.Width - 8, row.Height),
						selected ? SystemColors.HighlightText : ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
				}
			}
		}
	}
}
