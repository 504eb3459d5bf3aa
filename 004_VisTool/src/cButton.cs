/*
 * Wraps a Windows Forms Button as a VisComponent whose Text and FontSize are template properties.
 * Each getter evaluates its property with EvalProp and a default while the state is below Updated.
 * It then stores the result through the setter, which marks the property Updated, so later reads
 * return the stored value. Setting Text also rebuilds the button font from FontSize times Zoom2,
 * so a first read of Text can trigger evaluation of FontSize.
 */
using System.Drawing;
using System.Windows.Forms;

namespace VisTool{
using static SystemItems;
	[VisClassAtt(ToolboxCategory="Control", ShortHelp="Windows Command Button - slow when many. Provides a short-cut key.", LongHelp="Windows Command Button - slow when many. Provides a short-cut key when there is & in the text property.\r\nWhen activated, it \"clicks\" the button.", Icon="button.bmp")]
	public class cButton : VisComponent		{
		/// <summary>
		/// Static indexes into propertyValues, shared by every button.
		/// </summary>
		public static int TextID;
		private string text;
		public static int FontSizeID;
		private float fontSize=(float)8.2;

		public cButton(int targetCount, System.Data.DataRow row, Template tpl): base(targetCount, row, tpl)
		{
			Button button = new Button();
			button.TabStop=false;
			Font font = button.Font;
			// Starts from the control's default font, scaled by Zoom2.
			button.Font = new Font(font.FontFamily, font.SizeInPoints * Zoom2);
			GuiInstance = button;
			GuiInstance.Tag = this;
			AttachControlEvents(button);
		}

		public virtual string textDefault { 
			// Text falls back to the template name; being virtual, a subclass can supply another
			// default.
			get {return tpl.Name; }
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, "\"abc\"", Position=0, LongHelp="My text. When an & is present, the following character is shown with underline and works as a shortcut key.\r\nWhen activated, it \"clicks\" me.", ReadOnly=false, ShowInitially=true, ShortHelp="My text. When an & is present, the following character works as a shortcut key.")]
		public string Text {
			get { CmpProp prop = propertyValues[TextID];
				if (prop.state < State.Updated) Text = toString(EvalProp(TextID,textDefault ),textDefault );
				return text;
			}
			set {
				text = value;
				SetUpdated(ref propertyValues[TextID]);
				GuiInstance.Text =  value;
				Font font = GuiInstance.Font;
				GuiInstance.Font = new Font(font.FontFamily, FontSize * Zoom2);
			}
		}
		[VisPropAtt(VisPropAtt.PropertyType.Property, null, Position=21, ShowInitially=false, ShortHelp="The size of my text in points. Default: 8.2")]
		public float FontSize {
			get { CmpProp prop = propertyValues[FontSizeID];
				if (prop.state < State.Updated) FontSize = (float)toDouble(EvalProp(FontSizeID,8.2 ),8.2);
				return fontSize;
			}
			set {
				fontSize = value;
				SetUpdated(ref propertyValues[FontSizeID]);
			}
		}
	}
}
