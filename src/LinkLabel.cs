/*
 * A LinkLabel that shows its active link colour while the pointer is over it and restores the
 * earlier colour on leave. It also keeps mouse-up from the side buttons away from the base
 * handler.
 */
using System.Drawing;
using System.Windows.Forms;

namespace OneClickRestore
{
	// Added this class for matching link color on web pages: use of 
	// 'active' link color in webpages runon to non-active controls
	// incorrectly, so added this class
	public class LinkLabel : System.Windows.Forms.LinkLabel
	{
		/// <summary>
		/// Colour captured on enter; it stays Color.Empty until the first hover.
		/// </summary>
		private Color saveLinkColor = Color.Empty;
		protected override void OnMouseEnter(System.EventArgs e)
		{
			base.OnMouseEnter(e);
			if(!this.DesignMode)
			{
				saveLinkColor = this.LinkColor;
				this.LinkColor = this.ActiveLinkColor;
			}
		}

		protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
		{
			switch (e.Button)
			{
				// Mouse-up from XButton1 or XButton2 never reaches base.OnMouseUp, so those
				// buttons get no link handling.
				case	MouseButtons.XButton1 :
				case	MouseButtons.XButton2 : 
					break;
				default		:
					base.OnMouseUp(e);
					break;
			}
			
		}


		protected override void OnMouseLeave(System.EventArgs e)
		{
			base.OnMouseLeave(e);
			// Skipped in design mode, like the enter handler, so a LinkColor set in the designer
			// is not overwritten.
			if(!this.DesignMode)
				this.LinkColor = saveLinkColor;
		}

	}
}
