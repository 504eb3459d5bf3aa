/*
 * Wraps a Windows Forms TextBox as a component whose properties come lazily from template
 * formulas: each getter checks its property's state, evaluates the formula through its setter when
 * the property is not yet updated, and returns the cached value. When Source has a formula, the
 * shown text is derived from Source, formatted by Format. When the user edits the text, pressing
 * Enter in single-line mode or leaving the box makes updateValue parse the text, run Validate,
 * assign the value back through the Source expression and run Updated. Position and size getters
 * first call UpdateSize, which builds the font, measures the text and, with AutoSize, resizes the
 * box; sizeUpdated limits this to once until ResetUpdated clears it.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using vbSystemFunctions;
using VisTool;

[VisClassAtt(ToolboxCategory = "Control", ShortHelp = "Windows Textbox - slow when many", Icon = "textbox.bmp")]

public class Textbox : VisComponent {
    /// <summary>
    /// Each ID indexes both propertyValues and tpl.valPropArray, one slot per property of that name
    /// below.
    /// </summary>
    public static int TextHeightID, TextWidthID, TextID, SourceID, FormatID, BorderStyleID, TextColorID, AlignID,
		AutoSizeID, WordWrapID, FontNameID, FontSizeID, BoldID, ItalicID, UnderlineID;
    private bool userChange = true; // When user has changed the text, I must get the new text into Source without having to set the text.
	private bool textChanged = false; // Edit the source
	/// <summary>
	/// Set by updateValue when the typed text cannot be parsed; while set, the Text setter leaves
	/// the box alone so the user's text stays visible, and it is cleared only once Validate lets a
	/// value through.
	/// </summary>
	private bool error = false; // textvalue not storable
	/// <summary>
	/// Cleared by ResetUpdated, so UpdateSize measures at most once between resets.
	/// </summary>
	public bool sizeUpdated= false; // size is correct
	private string format=null;
	public Color textColor= Color.White;
	/// <summary>
	/// Stored unzoomed: UpdateSize divides the measured size by SystemItems.Zoom2.
	/// </summary>
	public float textHeight, textWidth;
	public bool autoSize= false;
	private bool wordWrap= false;
	private FontFamily fontFamily= DefaultFont.FontFamily;
    private float fontSize= 8.2f;
    private bool bold= false, italic= false, underline= false;
	public string text;
	private object source;
	private bool numberFormat;
	private int style; 
	private int align;
	public static Font DefaultFont= new Font("Tahoma",8.2f,FontStyle.Regular,GraphicsUnit.Point, ((byte)(0)));
	private Font font;
	private string fontName;
	private static string fontNameDefault= "Tahoma";

	/// <summary>
	/// Seeds fontFamily and fontSize from the new control's own font, replacing the field defaults,
	/// and hooks the three events that drive editing and storing.
	/// </summary>
	public Textbox(int targetCount,System.Data.DataRow row,Template tpl) : base(targetCount,row,tpl) {
		TextBox T= new TextBox();
		GuiInstance= T;
		GuiInstance.Tag= this;
		fontFamily= T.Font.FontFamily;
		fontSize= T.Font.SizeInPoints;
		T.TextChanged += TextChanged;
		T.KeyDown += keyDown;
		T.LostFocus += lostFocus;
		AttachControlEvents(T);
	}

	/// <summary>
	/// Lets the next geometry or text-size read measure again.
	/// </summary>
	public override void ResetUpdated() {
		sizeUpdated= false;
		base.ResetUpdated();
	}

	/// <summary>
	/// sourceID is the property whose getter triggered the measurement; the result feeds
	/// TextHeight, TextWidth and, under AutoSize, Height and Width.
	/// </summary>
	public void UpdateSize(int sourceID) {
		if (sizeUpdated) return;
		CmpProp P= propertyValues[sourceID];
		// The triggering property is computed already in this refresh, so it needs no measuring.
		if (P.state>=State.Updated) return;

		FontStyle FS= FontStyle.Regular;
		if (Bold) FS= FontStyle.Bold;
		if (Italic) FS|= FontStyle.Italic;
		if (Underline) FS|= FontStyle.Underline;
		// Reading FontName evaluates it and may replace fontFamily, so it must come before the
		// font is built.
		String name= FontName;
		// The font is scaled by Zoom2; if building it fails, the error is logged and measuring
		// continues with DefaultFont, which is not put on the control.
		try {
			(GuiInstance as TextBox).Font= font= new Font(fontFamily,FontSize * SystemItems.Zoom2,FS);
		} catch (Exception E) {
            ErrorLog.Log(ErrorMode.RunTime,Priority.Error,VisEngine.curTemplate,VisEngine.curTplProp,E.Message,VisEngine.curExprToken,Index());
			font= DefaultFont;
		}
		using Bitmap bitmap= new Bitmap(1,1);
		using Graphics G= Graphics.FromImage(bitmap);
		using StringFormat measureFormat= new StringFormat();
        // Without NoWrap the unwrapped measurement could still break lines.
        if (!WordWrap) measureFormat.FormatFlags= StringFormatFlags.NoWrap;
		// Reading Text may evaluate the Text or Source formula, which can set VisEngine.ExitNow.
		String S= Text;
		// The text waits for a value not computed yet, so it is measured once it is computed.
		if (VisEngine.ExitNow!=null) return;
		// Empty text is measured as one character, so TextHeight still gives one line's height.
		if (String.IsNullOrEmpty(text)) S= "A";
		if (wordWrap) {
			// The wrapped measurement reads base.Width, so a Width-triggered call first sets
			// Width's state back to Old.
			if (sourceID==WidthID) P.state=State.Old;
			// Text wraps at the box width less 4; with Width 100 the limit is PhyS(96).
			SizeF size= G.MeasureString(S,font,PhyS(base.Width-4),measureFormat);
			TextHeight= size.Height / SystemItems.Zoom2;
			TextWidth= size.Width / SystemItems.Zoom2;
			if (AutoSize) {
	            // Height is the text height plus 7; a text height of 13.6 gives (int)20.6 = 20.
	            Height= (int)(textHeight + 7);
			}
		} else {
			// 32000 acts as an unlimited width, so the text stays on one line.
			SizeF size= G.MeasureString(S,font,32000,measureFormat);
			TextHeight= size.Height / SystemItems.Zoom2;
			TextWidth= size.Width / SystemItems.Zoom2;
			if (AutoSize) {
	            // Width is the text width plus 4, so AutoSize without wrap fits the box to the
	            // text.
	            Width= (int)(textWidth + 4);
	            Height= (int)(textHeight + 7);
			}
		}
		sizeUpdated= true;
	}

	/// <summary>
	/// Each geometry getter measures first so AutoSize can change the size before it is read; while
	/// ExitNow is set it returns a fixed number instead of the base value.
	/// </summary>
	public override int Top {
		get { 
			UpdateSize(TopID);
			if (VisEngine.ExitNow!=null) return 10;
			return base.Top; 
		}
		set {
			base.Top= value;
		}
	}

	public override int Height {
		get { 
			UpdateSize(HeightID);
			if (VisEngine.ExitNow!=null) return 20;
			return base.Height; 
		}
		set {
			base.Height= value;
		}
	}

	public override int Bottom {
		get { 
			UpdateSize(BottomID); 
			if (VisEngine.ExitNow!=null) return 30;
			return base.Bottom; 
		}
		set {
			base.Bottom= value;
		}
	}

	public override int Left {
		get { 
			UpdateSize(LeftID); 
			if (VisEngine.ExitNow!=null) return 10;
			return base.Left; 
		}
		set {
			base.Left= value;
		}
	}

	public override int Width {
		get { 
			UpdateSize(WidthID);
			if (VisEngine.ExitNow!=null) return 50;
			return base.Width; 
		}
		set {
			base.Width= value;
		}
	}

	public override int Right {
		get { 
			UpdateSize(RightID); 
			if (VisEngine.ExitNow!=null) return 60;
			return base.Right; 
		}
		set {
			base.Right= value;
		}
	}

	/// <summary>
	/// Read only for formulas; UpdateSize sets it through the setter, which marks it updated.
	/// </summary>
	[VisPropAtt(VisPropAtt.PropertyType.Property,"' Read only",ReadOnly=true,ShowInitially=false,Position=0,ShortHelp="The height of the text in pixels.")]
	public float TextHeight { 
		get { 
			UpdateSize(TextHeightID);
			if (VisEngine.ExitNow!=null) return 20;
			return textHeight; 
		}
		set { textHeight= value; SetUpdated(ref propertyValues[TextHeightID]); }
	}

	[VisPropAtt(VisPropAtt.PropertyType.Property,"' Read only",ReadOnly=true,ShowInitially=false,Position=1,ShortHelp="The width of the text in pixels.")]
	public float TextWidth { 
		get { 
			UpdateSize(TextWidthID); 
			if (VisEngine.ExitNow!=null) return 50;
			return textWidth; 
		}
		set { textWidth= value; SetUpdated(ref propertyValues[TextWidthID]); }
	}

	/// <summary>
	/// Runs for every change of the control's text, whether typed or set by code.
	/// </summary>
	[VisPropAtt(VisPropAtt.PropertyType.Eventhandler,null
		,Position=-10,ReadOnly=false,ShortHelp="Occurs when the user has changed the text.",PropertyCategory="EventHandler"
		,LongHelp="Occurs when the user has changed the text.\r\nWindows generates TextChanged also when the program sets Text. UVis doesn't" 
	)]
    public void TextChanged(object sender, EventArgs e) {
		// When the program sets Text, it clears userChange first, so only edits by the user mark
		// the text changed and run the TextChanged handler. That reset is undone here.
		if (userChange) {
			// Tells updateValue there is a user edit to store.
			textChanged= true;
			ExecuteHandler("TextChanged",true); 
		} else
			userChange= true;
    }

	[VisPropAtt(VisPropAtt.PropertyType.Eventhandler,null
		,Position=-9,ReadOnly=false,ShortHelp="Occurs when the text has been transformed to System.NewValue, to be stored in Source",PropertyCategory="EventHandler"
		,LongHelp="Occurs when I have transformed Text to System.NewValue, but before storing it in Source. \r\nValidate can modify System.NewValue, or block storing by setting System.Handled to true (makes the textbox yellow)."
	)]
    public void Validate(object sender, EventArgs e) { 
    }

	[VisPropAtt(VisPropAtt.PropertyType.Eventhandler,null
		,Position=-8,ReadOnly=false,ShortHelp="Occurs after LostFocus or single-line Enter when I have stored the value in Source",PropertyCategory="EventHandler"
	)]
	public void Updated(object sender,EventArgs e) {
    }

    /// <summary>
    /// Enter stores only for single-line boxes; a multiline box, which WordWrap turns on, keeps
    /// Enter for new lines.
    /// </summary>
    public void keyDown(object sender, KeyEventArgs e) {
		if (e.KeyCode==Keys.Return && !(GuiInstance as TextBox).Multiline) {
			updateValue();
		}
    }

    public void lostFocus(object sender, EventArgs e) {
		updateValue();
    }

	/// <summary>
	/// Returns true when nothing needs storing or the value was stored; false when parsing fails,
	/// Validate sets Handled, or storing throws.
	/// </summary>
	private bool updateValue() { 
		if (!textChanged) return true;
		// Cleared before parsing, so a failed parse is not retried until the user edits again.
		textChanged= false;
		TextBox T= GuiInstance as TextBox;
		try {
			// Blank text becomes null; with no format the text is kept as a string; a number
			// format strips spaces first, so "1 234" becomes 1234.
			if (String.IsNullOrWhiteSpace(T.Text)) 
				SystemItems.NewValue= null; 
			else if (format==null) 
				SystemItems.NewValue= T.Text; 
			else if (numberFormat) {
				SystemItems.NewValue= Convert.ToDouble(T.Text.Replace(" ",""));
			} else {
				SystemItems.NewValue= Convert.ToDateTime(T.Text);
			}
		} catch (Exception) {
			// A parse failure turns the box yellow and keeps the text on screen through the error
			// flag.
			error= true;
			T.BackColor= Color.Yellow;
			SystemItems.NewValue= null;
			return false;
		}
		try {
			// Reset so that only the Validate handler can block storing.
			SystemItems.Handled= false;
			ExecuteHandler("Validate", false); // may be modified
			if (!SystemItems.Handled) { // last validate
				// The value goes back only through Source's template expression; without one,
				// nothing is assigned and Updated does not run.
				TplPropValue TPV= tpl.valPropArray[SourceID];
				if (TPV.expr != null) {
					bool OK = TPV.expr.Assign(this,tpl,SystemItems.NewValue,out object NewValue);
		            if (OK) {
		                SystemItems.NewValue= NewValue;
						// The Source setter also rewrites Text from the new value.
						Source= NewValue;
						ExecuteHandler("Updated", false);
					}
				}
			} else {
				T.BackColor= Color.Yellow;
				return false;
			}
			// Storing succeeded or was skipped, so the normal back color and error state return.
			T.BackColor= backColor;
			error= false;
			// The shown text is reformatted from NewValue; with format "0.00" an input of "3"
			// becomes 3.0 and shows as "3.00".
			if (String.IsNullOrWhiteSpace(Text)) Text= null;
			else if (format==null) Text= SystemItems.NewValue.ToString();
			else Text= vbFunctions.vbFormat(SystemItems.NewValue,format);
			userChange= true;
			return true; // for keydown
		} catch (Exception E) {
			// Failures while storing are logged as warnings against Source.
			ErrorLog.Log(ErrorMode.RunTime,Priority.Warning,tpl,"Source",E.Message,null,Index());
			return false;
		}
	}

	/// <summary>
	/// The getter returns the control's text once updated; otherwise it evaluates Source when
	/// Source has a formula, or else the Text formula, and the setter writes the result to the
	/// control.
	/// </summary>
	[VisPropAtt(VisPropAtt.PropertyType.Property,null,Position=2,ShowInitially=true,ReadOnly=false
		,ShortHelp="My text. When Source has a formula, I ignore any Text formula.")]
    public String Text {
		get {
			CmpProp P= propertyValues[TextID];
			if (P.state>=State.Updated) return GuiInstance.Text;
			if (tpl.valPropArray[SourceID].expr==null) {
				// With no Text formula the box keeps whatever text it has.
				if (P.tplProp.expr==null) P.state= State.Initialized;
				else {
					Text= toString(EvalProp(TextID,null),null);
                	// An expression flagged Init is marked Initialized only when its evaluation
                	// finished without ExitNow.
                	if (P.tplProp.expr.Init && VisEngine.ExitNow==null) P.state= State.Initialized;
				}
				return GuiInstance.Text;
			} else { // delay evaluation until requested
				// Reading Source evaluates it, and its setter writes the formatted text into the
				// control.
				object E= Source;
				return GuiInstance.Text;
			}
		}
		set {
			CmpProp P= propertyValues[TextID];
			// While the typed text is unparsable, code writes are dropped but Text still counts as
			// updated.
			if (error) {
				P.state= State.Updated;
				return; // don't write if error
			}
			TextBox T= GuiInstance as TextBox;
			SetUpdated(ref propertyValues[TextID]);
			// Cleared so the TextChanged event raised by this write is not taken for a user edit.
			userChange= false;
			T.Text= text= value;
			// Puts the caret at the start with no selection after each code write.
			T.SelectionStart= 0;
			T.SelectionLength= 0;
			// Set again here too, for writes that raise no TextChanged event and so leave the flag
			// cleared.
			userChange= true;
		}
	}

	[VisPropAtt(VisPropAtt.PropertyType.Property,null,Position=3,ShowInitially=true
		,ShortHelp="The value I will show as a text, e.g. Me.field2 or box3!Height Default Null. When the user has changed the text, I will try updating the source."
	)]
	public object Source {
		// With no Source formula the value is null and Text falls back to its own formula.
		get {
			CmpProp P= propertyValues[SourceID];
			if (P.state>=State.Updated) return source;
			if (tpl.valPropArray[SourceID].expr==null) {
				P.state= State.Updated;
				return null;
			}
			// evaluate when requested
			source= EvalProp(SourceID,null);
            if (VisEngine.ExitNow!=null) return null;
			// Read for its side effect: it sets format and numberFormat before the setter formats
			// the value.
			object F= Format; // need numberFormat
			Source= source;
			return source;
		}
		// Writes the new value to the control as text: null clears it, no format uses ToString,
		// otherwise vbFormat.
		set {
			source= value;
			SetUpdated(ref propertyValues[SourceID]);
			if (source==null) Text= null;
			else if (format==null) Text= source.ToString();
			else Text= vbFunctions.vbFormat(source,format);
		}
	}

	[VisPropAtt(VisPropAtt.PropertyType.Property,null,Position=4,ShowInitially=true,
		ShortHelp="The format I will use to show the value, e.g. \"0.00\" or \"yyyy-MM-dd\". No format: I assume that Source is a text."
	)]
	public String Format {
		// The evaluating path also recomputes numberFormat from the first non-blank character.
		get {
			CmpProp P= propertyValues[FormatID];
			if (P.state>=State.Updated) return format;
			Format= toString(EvalProp(FormatID,null),null);
			if (VisEngine.ExitNow!=null) return null;
			// A blank format counts as none, so values are shown with ToString.
			if (String.IsNullOrWhiteSpace(format)) {
				format= null;
				return null;
			}
			numberFormat= false;
			// " 0.00" starts with '0' and is a number format; "yyyy-MM-dd" starts with 'y' and is
			// parsed as a date.
			for (int i=0;i<format.Length;++i) {
				if (!Char.IsWhiteSpace(format,i)) {
					char c= format[i];
					numberFormat= c=='0' || c=='#' || c=='g' || c=='c' || c=='f' || c=='p' || c=='e' || c=='n' || c=='x';
	                break;
				}
			}
			return format;
		}
		set {
			format= value;
			SetUpdated(ref propertyValues[FormatID]);
		}
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,"' Not supported"
		,ReadOnly=true,ShowInitially=false,Exposed=false,InPopup=true,PropertyCategory="Common"
		,ShortHelp="Windows' TextBox doesn't support BorderColor. TextColor is available.",Position=12)]
	public override Color BorderColor {
		get { 
			return Color.Black;
		}
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,null,ReadOnly=false
		,ShortHelp="The style of my border: 0 (None), 1 (FixedSingle), 2 (Fixed3D). Default: 2 (Fixed3D)",PropertyCategory="Special",Position=13)]
	public int BorderStyle {
		get {
			CmpProp P= propertyValues[BorderStyleID];
			// Default 2.
			if (P.state<State.Updated) BorderStyle = toPosInt32(EvalProp(BorderStyleID,2),2);
			return style;
		}
		set {
			TextBox T= GuiInstance as TextBox;
			// 0 gives None, 1 FixedSingle, and any other value Fixed3D.
			T.BorderStyle= (value==0 ? System.Windows.Forms.BorderStyle.None : value==1 ? System.Windows.Forms.BorderStyle.FixedSingle : System.Windows.Forms.BorderStyle.Fixed3D);
			style= value;
			SetUpdated(ref propertyValues[BorderStyleID]);
		}
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,null,ReadOnly=false
		,ShortHelp="Horizontal alignment of my text: 0 (Left), 1 (Center), 2 (Right). Default: 0 (Left)",PropertyCategory="Special",Position=6)]
	public int Align {
		get {
			CmpProp P= propertyValues[AlignID];
			// Default 0.
			if (P.state<State.Updated) Align = toPosInt32(EvalProp(AlignID,0),0);
			return align;
		}
		set {
			TextBox T= GuiInstance as TextBox;
			// 0 gives Left, 1 Center, and any other value Right.
			T.TextAlign= (value==0 ? HorizontalAlignment.Left : value==1 ? HorizontalAlignment.Center : HorizontalAlignment.Right);
			align= value;
			SetUpdated(ref propertyValues[AlignID]);
		}
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,null,ReadOnly=false
		,ShortHelp="The color of my text. Default: black.",PropertyCategory="Special",Position=5)]
	public Color TextColor {
		get {
			CmpProp P= propertyValues[TextColorID];
			// Default black; the field starts as white until this first evaluation.
			if (P.state<State.Updated) TextColor= toColor(EvalProp(TextColorID,Color.Black),Color.Black);
			return textColor; 
		}
		set {
			textColor= value; 
			SetUpdated(ref propertyValues[TextColorID]);
			(GuiInstance as TextBox).ForeColor= value;
		}
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,null,ReadOnly=false,ShowInitially=true
		,ShortHelp="When true, my Height is determined by the text and if not Wordwrap, also my Width. Default: false."
		,LongHelp="When true, my Height is determined by the text and if not Wordwrap, also my Width. Default: false.\nHeight and maybe also Width formulas are ignored."
		,PropertyCategory="Special",Position=7)]
	public bool AutoSize { 
		get { 
			CmpProp P= propertyValues[AutoSizeID];
			if (P.state>=State.Updated) return autoSize; // raw
			AutoSize= toBool(EvalProp(AutoSizeID,false),false);
			return autoSize; 
		}
		// Both this setter and WordWrap's compute the scroll bars, so they stay right in either
		// order: vertical only when wrapping without AutoSize.
		set { 
			(GuiInstance as TextBox).AutoSize= autoSize= value;
			SetUpdated(ref propertyValues[AutoSizeID]);
			(GuiInstance as TextBox).ScrollBars= wordWrap && !value ? ScrollBars.Vertical : ScrollBars.None;
		}
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,null,ShowInitially=true
		,ShortHelp="When true, my text is word-wrapped. Default: false."
		,Position=8)]
	public bool WordWrap { 
		get { 
			CmpProp P= propertyValues[WordWrapID];
			if (P.state>=State.Updated) return wordWrap; // raw
			WordWrap= toBool(EvalProp(WordWrapID,false),false);
			return wordWrap; 
		}
		set { 
			// Turning wrap on also makes the box multiline, which stops Enter from storing the
			// value in keyDown.
			wordWrap= value;
			SetUpdated(ref propertyValues[WordWrapID]);
			(GuiInstance as TextBox).WordWrap= value;
			(GuiInstance as TextBox).Multiline= value;
			(GuiInstance as TextBox).ScrollBars= value && !autoSize ? ScrollBars.Vertical : ScrollBars.None;
		}
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,null,ShowInitially=false
		,ShortHelp="The font for my text, e.g. Font.Arial or \"Times New Roman\". Default: \"Tahoma\""
		,LongHelp="The font for my text, e.g. Font.Arial or \"Times New Roman\". Default: \"Tahoma\"\nWhen the font name is more than one word, you have to manually enclose it in quotes."
		,Position=20)]
	public String FontName {
		get {
			CmpProp P= propertyValues[FontNameID];
			if (P.state>=State.Updated) return fontName;
			// Default "Tahoma".
			FontName= toString(EvalProp(FontNameID,fontNameDefault),fontNameDefault);
			if (VisEngine.ExitNow!=null) return "";
			// If no installed family has this name, the error is logged and the previous
			// fontFamily stays in use.
			try {
				fontFamily= new FontFamily(fontName);
			} catch (ArgumentException) { 
				ErrorLog.Log(ErrorMode.RunTime,Priority.Error,VisEngine.curTemplate,VisEngine.curTplProp,"Font "+fontName+" doesn't exist",VisEngine.curExprToken,Index());
           }
			return fontName;
		}
		set {
			fontName= value; 
			SetUpdated(ref propertyValues[FontNameID]);
		}
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,null
		,ShowInitially=false,Position=21
		,ShortHelp="The size of my text in points. Default: 8.2")]
	public float FontSize { 
		get {
			CmpProp P= propertyValues[FontSizeID];
			if (P.state>=State.Updated) return fontSize;
			// Default 8.2 points, scaled by Zoom2 when UpdateSize builds the font.
			FontSize= (float)toDouble(EvalProp(FontSizeID,8.2),8.2);
			return fontSize;
		}
		set { fontSize= value; SetUpdated(ref propertyValues[FontSizeID]); }
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,null
		,ShowInitially=false,Position=22
		,ShortHelp="When true, the text is bold. Default: false.")]
	public bool Bold	{ 
		// Bold, Italic and Underline are combined into one FontStyle by UpdateSize.
		get {
			CmpProp P= propertyValues[BoldID];
			if (P.state>=State.Updated) return bold;
			Bold= toBool(EvalProp(BoldID,false),false);
			return bold;
		}
		set { bold= value; SetUpdated(ref propertyValues[BoldID]); }
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,null
		,ShowInitially=false,Position=23
		,ShortHelp="When true, the text is Italic. Default: false.")]
	public bool Italic	{ 
		get {
			CmpProp P= propertyValues[ItalicID];
			if (P.state>=State.Updated) return italic;
			Italic= toBool(EvalProp(ItalicID,false),false);
			return italic;
		}
		set { italic= value; SetUpdated(ref propertyValues[ItalicID]); }
	}
	
	[VisPropAtt(VisPropAtt.PropertyType.Property,""
		,ShowInitially=false,Position=24
		,ShortHelp="When true, the text is underlined. Default: false.")]
	public bool Underline	{ 
		// Default false.
		get {
			CmpProp P= propertyValues[UnderlineID];
			if (P.state>=State.Updated) return underline;
			Underline= toBool(EvalProp(UnderlineID,false),false);
			return underline;
		}
		set { underline= value; SetUpdated(ref propertyValues[UnderlineID]); }
	}
}
