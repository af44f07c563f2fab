using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.CompactForms
{
	/// <summary>
	/// A label that knows the height its text takes at its current width.
	/// </summary>
	public class Label : System.Windows.Forms.Label
	{
		/// <summary>
		/// Height of the text wrapped to the label's width, and the label takes that height.
		/// </summary>
		public int RealHeight
		{
			get
			{
				Size size = TextRenderer.MeasureText(Text ?? "", Font, new Size(Width, int.MaxValue), TextFormatFlags.WordBreak);
				Height = size.Height;
				return size.Height;
			}
		}
	}
}
