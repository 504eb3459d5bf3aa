/*
 * Drives one editable row of the property box: a name cell, a rich-text formula cell and a
 * read-only value cell for one StudioProperty. UpdateData fills the row from the property. Commit
 * and CommitName send edits back through the Controller, and if an edit is refused the stored text
 * is shown again. While a formula is typed, key and text events call ShowPopup, which parses the
 * text before the cursor, asks VisIntelliSense for suggestions, groups them into the shared static
 * categories and lists them in autoListbox. insertSuggestion then rebuilds the formula from the
 * parsed token chain and the static PathInfo left by the last BuildSuggestions, so it depends on
 * the popup having been filled first.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using VisTool;
using PopupCategory = uVisStudio.VisPropertyBox.PropertyGridLine.PopupCategory;


namespace uVisStudio.VisPropertyBox
{
  public partial class PropertyGridLine : UserControl
  {
    /// <summary>
    /// Set when focus is about to move from the formula editor into the suggestion list (Down key,
    /// or a mouse press on the unfocused list), so formulaEditor_LostKeyboardFocus neither closes
    /// the popup nor commits; autoListbox_GotFocus clears it again.
    /// </summary>
    private bool popUpGettingFocus = false;
    private bool popUpWhenFocus = VisEngine.intellisensePopUpInitially;
    private Controller controller = Controller.Instance;
    /// <summary>
    /// Text of the formula editor split at the caret. Both halves are refreshed on key release,
    /// text change and ShowPopup; the part before is parsed by BuildSuggestions, and
    /// insertSuggestion appends the part after the inserted name.
    /// </summary>
    public string formulaBeforeCursor;
    /// <summary>
    /// First token of the chain touching the cursor, copied from the template property after
    /// parsing; insertSuggestion rebuilds the text before the cursor from it.
    /// </summary>
    public Token startChainBeforeCursor;
    public string formulaAfterCursor;
    /// <summary>
    /// Suggestions keyed by name, as returned by the last GetSuggestions call.
    /// </summary>
    private Dictionary<string, List<Suggestion>> possibleEntities;

    public PropertyBoxTemplate PropertyBox;
    public StudioProperty Property;
    /// <summary>
    /// Error tokens located in the current editor document; rebuilt by HighlightErrors and searched
    /// by Select.
    /// </summary>
    public List<TagToken> tagTokens = new List<TagToken>();

    /// <summary>
    /// At most one dialog per row is kept open: F2 and F3 close the previous one before creating a
    /// new one.
    /// </summary>
    private PropertyDialog propertyDialog;
    /// <summary>
    /// Static, so shared by every row: it holds the parser path info from the most recent
    /// BuildSuggestions of any row.
    /// </summary>
    private static PathInfo pi;


    /// <summary>
    /// Runs the parameterless constructor first, which builds the controls and hooks the events,
    /// then records the owning property box, whose selection lists PropertyGotFocus updates.
    /// </summary>
    public PropertyGridLine(PropertyBoxTemplate propertyBox, StudioProperty property) : this()
    {
      this.PropertyBox = propertyBox;
    }

    #region Constructor


    /// <summary>
    /// Initializes a new instance of the PropertyGridLine class.
    /// </summary>
    public PropertyGridLine()
    {
      // Builds the XAML controls; every handler below is attached afterwards, so the named
      // controls already exist.
      InitializeComponent();
      Background = ColorConstants.Normal();
      uniformGrid.Background = ColorConstants.Normal();

      // Formula editor events drive committing, the popup and the key shortcuts; the list events
      // below handle picking a suggestion by keyboard or mouse.
      formulaEditor.TextChanged += formulaEditor_TextChanged;
      formulaEditor.KeyUp += formulaEditor_KeyUp;
      formulaEditor.PreviewKeyDown += formulaEditor_PreviewKeyDown;
      formulaEditor.GotKeyboardFocus += formulaEditor_GotKeyboardFocus;
      formulaEditor.LostKeyboardFocus += formulaEditor_LostKeyboardFocus;

      autoListbox.KeyUp += autoListbox_KeyUp;
      autoListbox.GotFocus += autoListbox_GotFocus;
      autoListbox.LostFocus += autoListbox_LostFocus;
      autoListbox.PreviewMouseDown += autoListbox_PreviewMouseDown;
      autoListbox.MouseUp += autoListbox_MouseUp;

      GotFocus += PropertyGotFocus;

      nameEditor.KeyUp += nameEditor_KeyUp;
      nameEditor.LostFocus += nameEditor_LostFocus;
      MouseDoubleClick += PropertyMouseDoubleClick;

    }

    /// <summary>
    /// A press on the unfocused list would make the formula editor lose focus, then commit and
    /// close the popup; the flag suppresses that until the list has focus.
    /// </summary>
    private void autoListbox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      if (!autoListbox.IsFocused)
        popUpGettingFocus = true;
    }

    /// <summary>
    /// A mouse release on the list inserts the selected suggestion through the same path as the Tab
    /// key.
    /// </summary>
    private void autoListbox_MouseUp(object sender, MouseButtonEventArgs e)
    {
      insertSuggestion(sender, Key.A);
    }

    #endregion

    /// <summary>
    /// Fills the row from a property: the name cell (fixed text for Name and Type properties, the
    /// template property name otherwise) with its help as tooltip, the current component value, and
    /// the formula. Read-only properties show the attribute's default formula and lock both
    /// editors; all others show the stored formula with parse errors highlighted.
    /// </summary>
    public void UpdateData(StudioProperty property)
    {
      Property = property;

      VisPropAtt attr = Property.attr;
      // LongHelp is used when present, ShortHelp otherwise.
      nameEditor.ToolTip = attr.LongHelp == null ? attr.ShortHelp : attr.LongHelp;
      nameEditor.Text = Property is NameProperty ? "Name" : Property is TypeProperty ? "Type" : property.TemplateProperty.Name;
      instanceValue.Text = property.GetVisComponentValue();
      instanceValue.ToolTip = instanceValue.Text;
      // Wrapping follows the studio's wrapValues check box as it stands at the time of this
      // update.
      instanceValue.TextWrapping = StudioBase.Studio.wrapValues.IsChecked.Value ?
          TextWrapping.Wrap : TextWrapping.NoWrap;
      instanceValue.IsReadOnly = true;

      // GUI must be updated according to property attributes
      Template tpl = Property.Template;
      if (attr.ReadOnly)
      {
        // A cursor position of -1 keeps the caret offset of the previous document; see
        // SetRichTextFormula.
        SetRichTextFormula(attr.DefaultFormula, Property.TemplateProperty, -1);
        formulaEditor.IsReadOnly = true;
        nameEditor.IsReadOnly = true;
        formulaEditor.ToolTip = "The property is read-only. You cannot type a formula.";
      }
      else
      {
        string formula = property.GetFormula();
        SetRichTextFormula(formula, property.TemplateProperty, -1);
        // Must follow SetRichTextFormula, because it searches the first paragraph of the newly
        // built document.
        HighlightErrors();
        formulaEditor.IsReadOnly = false;
        nameEditor.IsReadOnly = false;
        formulaEditor.ToolTip = "Ctrl+J:\tShow suggestions\nTab:\tInsert suggestion\nEnter:\tInsert plus close\nF2, F3:\tEdit in dialog box";
      }
    }

    // error listbox selects error => this property shall select corresponding token
    public void Select(Error error)
    {
      // Moves the caret to the end of each token that carries this error; with several matches the
      // last one wins.
      foreach (TagToken tagToken in tagTokens)
      {
        if (tagToken.TokenError.error.Equals(error))
        {
          var textRange = tagToken.TextRange;
          formulaEditor.CaretPosition = textRange.End;
          formulaEditor.UpdateLayout();
          formulaEditor.Focus();
        }
      }
    }


    #region Value handling

    // reads editor content and commits it to service component
    public void Commit(bool refresh)
    {
      // Read-only properties, and any form that is in the middle of an update, are never
      // committed.
      if (Property.attr.ReadOnly) return;
      string F = GetRichText();
      Template T = Property.Template;
      if (T.FormTpl.updating) return;
      TplProperty TP = Property.TemplateProperty;
      // A type change goes through ChangeTemplateType. Text equal to the stored formula, or to the
      // GUI type name ignoring case, counts as no change. Afterwards the editor shows the
      // template's actual type name, whatever the controller decided.
      if (Property is TypeProperty)
      {
        F = F.Trim();
        if (Property.TemplateProperty.Formula == F) return;
        if (Property.GetGUIType().ToUpper() == F.ToUpper()) return;
        controller.ChangeTemplateType(
             Property.Template, Property.GetGUIType(), F);
        TP.Formula = T.Info.Type.Name;
        SetRichTextFormula(TP.Formula, TP, 0);
      }
      else
      {
        // Equal formulas, or both blank (for example a null stored formula against the two padding
        // spaces shown for it), count as unchanged; refresh only decides whether
        // UndoManager.Refresh is still called.
        if (Property.TemplateProperty.Formula == F ||
            (String.IsNullOrWhiteSpace(TP.Formula) && String.IsNullOrWhiteSpace(F)))
        {
          // no change in formula 
          if (refresh) UndoManager.Refresh(Property.Template);
        }
        else if (controller.ChangePropertyFormula(Property.TemplateProperty, Property.TemplateProperty.Formula, F))
        {
          // When the controller accepts the change, the editor text is left as typed.
          return;
        }
        else
        {
          // Refused change: the stored formula is put back into the editor with the caret at
          // offset 0.
          SetRichTextFormula(TP.Formula, TP, 0);
          if (refresh) UndoManager.Refresh(Property.Template);
        }
      }

    }
    #endregion

    #region Editors

    public void SetNameEditor(string name)
    {
      nameEditor.Text = name;
    }

    public string GetRichText()
    {
      // Trailing whitespace, including the padding spaces SetRichTextFormula may add and the
      // paragraph's final line break, is dropped so the text compares with the stored formula.
      var r = new TextRange(formulaEditor.Document.ContentStart, formulaEditor.Document.ContentEnd).Text;
      return r.TrimEnd();
    }

    /// <summary>
    /// Replaces the editor document with a single paragraph holding formula and sets the caret at
    /// cursorPos, counted as a TextPointer offset from the paragraph content start. A negative
    /// cursorPos reuses the old caret offset, and an offset beyond the text puts the caret at the
    /// document end.
    /// </summary>
    public void SetRichTextFormula(string formula, TplProperty tplProp, int cursorPos)
    {
      // A null formula is shown as two spaces.
      if (formula == null) formula = "  ";
      // For each error on the end-of-input token whose preceding space, trimmed, is shorter than
      // two characters, the formula's trailing blanks are replaced by exactly two spaces.
      foreach (TokenError tokError in tplProp.tokenErrors)
      {
        if (tokError.t.EOF && tokError.t.space.TrimEnd().Length < 2)
          formula = formula.TrimEnd() + "  ";
      }
      if (cursorPos < 0 && formulaEditor.Document != null)
      {
        // The old caret is measured from the document start, which counts the paragraph's opening
        // tag as one symbol; subtracting one makes it match the paragraph-relative offset used
        // below.
        var carPos = formulaEditor.CaretPosition;
        if (carPos != null)
          cursorPos = carPos.DocumentStart.GetOffsetToPosition(carPos) - 1;
      }
      FlowDocument doc = new FlowDocument();
      Paragraph parag = new Paragraph();
      parag.Inlines.Add(formula);
      doc.Blocks.Clear();
      doc.Blocks.Add(parag);
      formulaEditor.Document = doc;

      Paragraph para = (Paragraph)formulaEditor.Document.Blocks.FirstBlock;
      TextPointer tp = para.ContentStart;
      // GetPositionAtOffset returns null past the end of the content, and the else branch then
      // puts the caret at the document end.
      TextPointer caretpos = tp.GetPositionAtOffset(cursorPos);
      if (caretpos != null)
        formulaEditor.CaretPosition = tp.GetPositionAtOffset(cursorPos);
      else
        formulaEditor.CaretPosition = formulaEditor.Document.ContentEnd;
    }
    #endregion

    #region GUI Events
    private void PropertyMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
    }

    #endregion


    #region PropertyGridLine
    private void PropertyGotFocus(object sender, RoutedEventArgs e)
    {
      // Ignored while the popup is open, so moving into the suggestion list leaves the selection
      // alone. Without Ctrl this row becomes the only selected one and the other rows' name cells
      // turn white again; with Ctrl it is added once to the multi-selection.
      if (popup.IsOpen)
        return;
      PropertyBox.SelectedProperty = this;
      if (Keyboard.Modifiers != ModifierKeys.Control)
      {
        // clear selection
        if (PropertyBox.listSelectedProperties.Count > 0)
        {
          foreach (var p in PropertyBox.listSelectedProperties)
            p.nameEditor.Background = System.Windows.Media.Brushes.White;
        }
        PropertyBox.listSelectedProperties.Clear();
        nameEditor.Background = System.Windows.Media.Brushes.LightBlue;
        PropertyBox.listSelectedProperties.Add(this);
      }
      else
      {
        nameEditor.Background = System.Windows.Media.Brushes.LightBlue;
        if (!PropertyBox.listSelectedProperties.Contains(this))
          PropertyBox.listSelectedProperties.Add(this);
      }
      UpdateLayout();
    }


    /// <summary>
    /// Pressing Return and leaving the name cell both commit the name.
    /// </summary>
    private void nameEditor_KeyUp(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Return)
      {
        CommitName(Property.TemplateProperty, nameEditor.Text);
      }
    }
    private void nameEditor_LostFocus(object sender, RoutedEventArgs e)
    {
      CommitName(Property.TemplateProperty, nameEditor.Text);
    }

    /// <summary>
    /// Skipped during a form update or when the template property has no name; if the controller
    /// refuses the new name, the cell shows the old name again.
    /// </summary>
    private void CommitName(TplProperty tplProp, string newName)
    {
      Template tpl = tplProp.tpl;
      if (tpl.FormTpl.updating || tplProp.Name == null) return;
      if (!controller.ChangeTemplatePropertyName(tplProp, newName))
        nameEditor.Text = tplProp.Name;
    }
   
    private void formulaEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      // While the popup is open, focus returning to the editor leaves formulaEditorFocus
      // unchanged.
      if (popup.IsOpen) return;
      // use formula editor focus to hide toolbox button bar and navigator
      StudioBase.formulaEditorFocus = true;
    }

    private void formulaEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      // Focus moving into the suggestion list keeps the popup open and the formula uncommitted;
      // any other focus loss closes the popup and commits without refresh.
      if (popUpGettingFocus)
        return;

      popup.IsOpen = false;
      Commit(false);
      StudioBase.formulaEditorFocus = false;
    }

    // controls popup display when editing formula
    private void formulaEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
      // Only a visible popup is refreshed while typing; it is opened by Ctrl+J or by ShowPopup
      // after an insertion.
      if (!popup.IsOpen)
        return;
      formulaBeforeCursor =
        new TextRange(formulaEditor.Document.ContentStart,
                              formulaEditor.CaretPosition).Text;
      formulaAfterCursor =
        new TextRange(formulaEditor.CaretPosition,
                              formulaEditor.Document.ContentEnd).Text;

      ShowPopup(formulaBeforeCursor);
    }

    private void formulaEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {

      // down key: goto suggestion window
      if (e.Key == Key.Down && popup.IsOpen)
      {
        // The flag must be set before Focus, so the LostKeyboardFocus this causes does not close
        // the popup.
        popUpGettingFocus = true;
        autoListbox.Focus();
      }
      // tab: commit suggestion
      else if (popup.IsOpen && e.Key == Key.Tab)
      {
        insertSuggestion(sender, e.Key);
        e.Handled = true;
      }
      // enter: commit suggestion and close
      else if (popup.IsOpen && e.Key == Key.Return)
      {
        // Return inserts like Tab and then closes the popup; Handled keeps the key from reaching
        // the editor, so no tab or line break is typed.
        insertSuggestion(sender, Key.Tab);
        popup.IsOpen = false;
        e.Handled = true;
      }
    }

    private void formulaEditor_KeyUp(object sender, KeyEventArgs e)
    {
      // Every key release refreshes the text around the caret before the shortcuts below are
      // checked.
      formulaBeforeCursor =
        new TextRange(formulaEditor.Document.ContentStart,
                              formulaEditor.CaretPosition).Text;
      formulaAfterCursor =
        new TextRange(formulaEditor.CaretPosition,
                          formulaEditor.Document.ContentEnd).Text;

      // shift+enter: insert newline into formula editor
      if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Shift)
      {
        // Shift+Return adds a line break; it is tested before the plain Return branch, so it does
        // not commit.
        var newpointer = formulaEditor.CaretPosition.InsertLineBreak();
        formulaEditor.CaretPosition = newpointer;
      }
      else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
      {
        // Ctrl+Z and Ctrl+Y both commit the editor text as it stands after the key.
        Commit(false);
      }
      else if (e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control)
      {
        Commit(false);
      }
      else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
      {
        // The popup is closed and the formula committed before saving, so the saved form includes
        // the edit.
        FormTemplate FormTpl = Property.Template.FormTpl;
        popup.IsOpen = false;
        Commit(false);
        controller.SaveFile(FormTpl, false);
      }
      // left, right key: update popup
      else if (popup.IsOpen &&
        (e.Key == Key.Left || e.Key == Key.Right))
        ShowPopup(formulaBeforeCursor);
      // enter: commit formula
      else if (e.Key == Key.Return)
        Commit(true);
      // escape: close popup
      else if (e.Key == Key.Escape)
      {
        popup.IsOpen = false;
      }
      // ctrl+j: open popup
      else if (!popup.IsOpen && e.Key == Key.J && Keyboard.Modifiers == ModifierKeys.Control)
      {
        ShowPopup(formulaBeforeCursor);
      }
      // F2: open property dialog box
      else if (e.Key == Key.F2)
      {
        if (propertyDialog != null)
          propertyDialog.Close();
        // F2 and F3 differ only in the number passed to the dialog; any dialog this row already
        // has open is closed first.
        propertyDialog = new PropertyDialog(this, 8.2d);
        propertyDialog.Show();
      }
      // F3: open property dialog box (template form version)
      else if (e.Key == Key.F3)
      {
        if (propertyDialog != null)
          propertyDialog.Close();
        propertyDialog = new PropertyDialog(this, 16);
        propertyDialog.Show();
      }
    }

    private void autoListbox_GotFocus(object sender, RoutedEventArgs e)
    {
      // Focus has arrived in the list, so later focus losses of the formula editor behave normally
      // again.
      popUpGettingFocus = false;
    }

    private void autoListbox_LostFocus(object sender, RoutedEventArgs e)
    {
    }

    private void autoListbox_KeyUp(object sender, KeyEventArgs e)
    {
      // Return or Tab inserts the selected item, and if nothing could be inserted the handler
      // stops with focus still in the list. After Return, Tab or Escape, focus goes back to the
      // editor, and Return also closes the popup.
      if (e.Key == Key.Return || e.Key == Key.Tab)
        if (!insertSuggestion(sender, e.Key))
          return;
      // ReturnKey has already inserted a tab and closed the popup => here we have to close
      // TabKey leaves the popup => close it here
      if (e.Key == Key.Return || Key.Escape == e.Key || e.Key == Key.Tab)
      {
        formulaEditor.Focus();
        if (e.Key == Key.Return)
          popup.IsOpen = false;
      }
    }


    /// <summary>
    /// Inserts the selected list item into the formula. Returns false when nothing is selected or
    /// the item does not allow insertion, and true otherwise.
    /// </summary>
    private bool insertSuggestion(object sender, Key e)
    {
      int cutLength = 0;
      int wordRestLength = 0;
      string newFormula = "";
      string prefix = "";
      NameItem suggestionItem = (NameItem)autoListbox.SelectedItem;
      if (suggestionItem == null) return false;
      if (!suggestionItem.insertPossible) return false;

      if (Property is TypeProperty)
      {
        // For a type property, the whole formula is replaced by the chosen type name.
        newFormula = suggestionItem.Name;
        SetRichTextFormula(newFormula, Property.TemplateProperty, -1);
      }
      else
      {
        var insertDotOperator = suggestionItem.dotOperator;
        // A suggestion without an operator of its own keeps the dot already typed.
        if (insertDotOperator == null)
          insertDotOperator = pi.dot != null ? pi.dot.val : "";
        // Whitespace preceding the token at the cursor, kept in front of the inserted name.
        var spaceCurLa = pi.la.space;

        // A dot already typed before the cursor is either cut off and re-added as the suggestion's
        // own operator when it is the last token, or replaced in the token chain so
        // GetFormulaFromTokens emits the new operator (and only the cut token is cut).
        if (pi.dot != null)
        {
          if (pi.dot.next.EOF)
          {
            cutLength += pi.dot.val.Length;
            prefix = insertDotOperator;
          }
          else
            pi.dot.val = insertDotOperator;
        }

        // The item's own prefix is written before its name only when PrefixNeeded is set.
        prefix += spaceCurLa + (suggestionItem.PrefixNeeded ? suggestionItem.Prefix + suggestionItem.Name : suggestionItem.Name);
        // cutLength counts the trailing characters of the rebuilt chain that the suggestion replaces.
        // Example: chain text "Foo.ba" with the cut token "ba" and no space gives cutLength 2, so "Foo."
        // remains and "bar" is appended to give "Foo.bar".
        if (pi.la.cutToken)
          cutLength += pi.la.val.Length + pi.la.space.Length;
        // Text before the cursor, rebuilt from the token chain so that a replaced dot operator
        // appears in it.
        newFormula = Parser.GetFormulaFromTokens(startChainBeforeCursor);
        var cursorpos = newFormula.Length;
        if (cutLength > 0)
          newFormula = newFormula.Remove(newFormula.Length - cutLength);

        newFormula += prefix;
        // The caret goes just after the inserted text, and the extra one accounts for the run's
        // opening tag in SetRichTextFormula's offsets. Example: rebuilt "Foo.ba" (6 characters),
        // cutLength 2 and prefix "bar" give 6 - 2 + 3 + 1 = 8, just after "Foo.bar".
        cursorpos = cursorpos - cutLength + prefix.Length + 1;
        // If the text after the cursor starts with a letter, the rest of that word (letters,
        // digits, underscores) is dropped so the suggestion replaces it. Example: after-text
        // "xy+1" stops at index 2 and keeps "+1".
        if (formulaAfterCursor.Length > 0 && Char.IsLetter(formulaAfterCursor[0]))
          wordRestLength = 1;
        char ch;
        while (wordRestLength > 0 && wordRestLength < formulaAfterCursor.Length && (Char.IsLetterOrDigit(ch = formulaAfterCursor[wordRestLength]) || ch == '_'))
          wordRestLength++;
        newFormula += formulaAfterCursor.Substring(wordRestLength, formulaAfterCursor.Length - wordRestLength).TrimEnd();
        // The popup is closed and then reopened through ShowPopup, so the list is rebuilt for the
        // formula with the inserted name.
        popup.IsOpen = false;
        SetRichTextFormula(newFormula, Property.TemplateProperty, cursorpos);
        ShowPopup(newFormula);
        formulaEditor.Focus();
      }
      return true;
    }

    /// <summary>
    /// Refreshes the caret split, then opens the popup as wide as the name and formula cells
    /// together and refills the list from BuildSuggestions with the first entry selected. For a
    /// Name property it stops after the refresh. StaysOpen false lets a click outside close the
    /// popup.
    /// </summary>
    private void ShowPopup(string curText)
    {
      formulaBeforeCursor =
        new TextRange(formulaEditor.Document.ContentStart, formulaEditor.CaretPosition).Text;
      formulaAfterCursor =
        new TextRange(formulaEditor.CaretPosition, formulaEditor.Document.ContentEnd).Text;

      // popup not possible when name cell is edited
      if (Property is NameProperty) return;

      popup.IsOpen = true;
      popup.StaysOpen = false;
      popup.Width = nameEditor.ActualWidth + formulaEditor.ActualWidth;
      popup.Height = autoListbox.Height;

      autoListbox.Items.Clear();
      BuildSuggestions();
      autoListbox.SelectedIndex = 0;
    }

    public void HighlightErrors()
    {
      // Maps each TokenError of the template property to a text range in the editor's first
      // paragraph and keeps the pairs in tagTokens for Select. Each range is painted orange on
      // dark blue, and errors whose range falls outside the text are skipped.
      if (Property.TemplateProperty == null) return;
      List<TokenError> tokenErrors = Property.TemplateProperty.tokenErrors;
      Paragraph para = (Paragraph)formulaEditor.Document.Blocks.FirstBlock;
      tagTokens.Clear();
      // if paragraph is not empty => highlight tag tokens
      foreach (TokenError error in tokenErrors)
      {
        TextRange tr = FindTokenRange(para.ContentStart, error.t);
        if (tr == null) continue;
        tagTokens.Add(new TagToken(tr, error));
      }
      foreach (TagToken tagToken in tagTokens)
      {
        TextRange textRange = tagToken.TextRange;
        textRange.ApplyPropertyValue(TextElement.BackgroundProperty,
            new SolidColorBrush(Colors.Orange));
        textRange.ApplyPropertyValue(TextElement.ForegroundProperty,
            new SolidColorBrush(Colors.DarkBlue));
      }
      UpdateLayout();
    }

    private TextRange FindTokenRange(TextPointer position, Token token)
    {
      // The engine's scanner has no tag tokens: every token is highlighted over its own text.
      TextPointer startTP = position.GetPositionAtOffset(token.pos + 1);
      // Token positions are character offsets in the formula; one is added for the run's opening
      // tag, as in SetRichTextFormula. Example: a token at pos 4 with value "ab" spans offsets 5
      // to 7.
      TextPointer endTP = position.GetPositionAtOffset(token.pos + 1 + token.val.Length);
      if (startTP == null || endTP == null)
        return null;
      return new TextRange(startTP, endTP);
    }

    /// <summary>
    /// For a type property, lists every toolbox component sorted by name, or a single message line
    /// for form templates. Otherwise it parses the text before the cursor, requests the suggestions
    /// that may follow, groups them by category and adds them to the list.
    /// </summary>
    private void BuildSuggestions()
    {
      string oldFormula;
      if (Property is TypeProperty)
      {
        if (Property.Template is FormTemplate)
          autoListbox.Items.Add(new NameItem(null, null, null, false, "You canot change the type of a form", false, "", "", 0));
        else
        {
          List<NameItem> l = new List<NameItem>();
          foreach (var ci in VisEngine.ComponentByName)
          {
            VisClassAtt cat = ci.Value.ClassAttribute;
            if (cat == null || !cat.ShowInToolbox) continue;
            // Icons are looked up in the Icons folder of the program directory; a missing file
            // gives an item without an image.
            string iconPath = VisEngine.ProgramDirectory + "\\Icons\\" + cat.Icon;
            ImageSource img = null;
            if (File.Exists(iconPath))
            {
              System.Drawing.Bitmap bm = new System.Drawing.Bitmap(iconPath);
              img = bm.GetImage();
            }
            l.Add(new NameItem(img, null, null, false, ci.Key, true, cat.LongHelp == null ? cat.ShortHelp : cat.LongHelp, cat.ShortHelp, 0));
          };
          l.Sort(delegate(NameItem s1, NameItem s2) { return s1.Name.CompareTo(s2.Name); });
          foreach (NameItem i in l)
            autoListbox.Items.Add(i);
        }
      }
      else
      {
        // reset parser errors (will be filled in again)
        ErrorLog.ClearAllErrors(Property.Template.FormTpl.Name);

        // in a TplPropery, Name is the property name, stored ComponentClass name in another attribute
        oldFormula = Property.TemplateProperty.Formula;
        // The template property temporarily takes the text before the cursor as its formula, and
        // the old formula is set again after GetSuggestions. A null result ends the method with
        // the list left empty, since ShowPopup cleared it.
        if (VisEngine.CreateOrSetTemplateProperty(
              Property.Template, Property.TemplateProperty.Name, formulaBeforeCursor) == null) return;
        // CutException ends the parse early and is swallowed; the state that is needed is read
        // from Parser.pi afterwards.
        Parser p = new Parser(Property.Template,
                              new StringReader(formulaBeforeCursor), Property.TemplateProperty,
                              true);
        TplProperty tplProp = Property.TemplateProperty;
        Error error = null;
        try
        {
          p.Formula(tplProp);
        }
        catch (CutException) { }
        // Copied into the static field that insertSuggestion reads later.
        pi = Parser.pi;
        error = ErrorLog.GetError(tplProp);
        // If parsing logged an error for this property, the path state is set to Value before
        // suggestions are requested.
        if (error != null)
        {
          pi.state = PathState.Value;
        }

        // startChainBeforeCursor: first token in sequence that is connected to the cursor (without space between)
        // was setup in Parser.Formula => navigating back there
        startChainBeforeCursor = Property.TemplateProperty.startChain;

        // startChainBeforeCursor is only used for formula insertion, not for suggestions =>
        // match should be filled properly (pistate contains expected items)
        VisIntelliSense.match = (pi.la.cutToken && pi.la.kind == Parser.TkKind.Ident) ? pi.la.val : "";
        // An identifier cut at the cursor becomes the lowercased filter; any other token gives the
        // empty filter, which every key starts with.
        VisIntelliSense.match = VisIntelliSense.match.ToLower();
        possibleEntities = VisIntelliSense.GetSuggestions(pi, Property.Template, Property.TemplateProperty, formulaBeforeCursor);

        // restore old value of template property => necessary if errors occured during CreateOrSetTemplateProperty or GetSuggestions
        VisEngine.CreateOrSetTemplateProperty(Property.Template, Property.TemplateProperty.Name, oldFormula);


        // categories is static and shared by every row, so the items of the previous run are
        // cleared first; categories that insertItems appended stay in the list for later runs.
        foreach (PopupCategory cat in categories)
          cat.nameItems.Clear();

        // first insert all matches starting with match
        bool startsWithMatch = false;
        foreach (KeyValuePair<string, List<Suggestion>> kvp in possibleEntities)
          if (kvp.Key.StartsWith(VisIntelliSense.match))
          {
            startsWithMatch = true;
            insertItems(kvp.Value);
          }
        // if there were matches => ignore those where match appears somewhere else
        if (!startsWithMatch)
          foreach (KeyValuePair<string, List<Suggestion>> kvp in possibleEntities)
            if (kvp.Key.Contains(VisIntelliSense.match))
            {
              insertItems(kvp.Value);
            }
        // Counts the list entries added; category 0 contributes only its one summary line.
        int count = 0;
        // Category 0, which is Operator in the static list, is shown as a single line of all its
        // names joined by two spaces, sorted by position and then by name.
        var cat0 = categories[0];
        if (cat0.nameItems.Count > 0)
        {
          count++;
          cat0.nameItems.Sort(delegate(NameItem s1, NameItem s2)
          { return (s1.pos.CompareTo(s2.pos) == 0) ? s1.Name.CompareTo(s2.Name) : s1.pos.CompareTo(s2.pos); }
          );

          string names = cat0.nameItems[0].Name;
          for (int i = 1; i < cat0.nameItems.Count; i++)
            names += "  " + cat0.nameItems[i].Name;
          autoListbox.Items.Add(new NameItem(null, null, null, false, names, false, null, null, 0));
        }

        // All other categories are listed item by item in category order, each sorted by position
        // and then by name.
        for (int i = 1; i < categories.Count; i++)
        {
          var c = categories[i];
          c.nameItems.Sort(delegate(NameItem s1, NameItem s2)
          { return (s1.pos.CompareTo(s2.pos) == 0) ? s1.Name.CompareTo(s2.Name) : s1.pos.CompareTo(s2.pos); }
          );
          foreach (NameItem item in c.nameItems)
          {
            count++;
            autoListbox.Items.Add(item);
          }
        }
        // With no entries at all, a single "No suggestion" line is shown.
        if (count == 0)
        {
          NameItem d = new NameItem(null, null, null, false, "No suggestion", false, "", "", 0);
          autoListbox.Items.Add(d);
        }
      }
    }

    /// <summary>
    /// Turns the suggestions under one key into NameItems in their categories. It first checks
    /// whether any entry differs from the first in prefix or dot operator, and whether two
    /// different non-null table prefixes occur.
    /// </summary>
    private void insertItems(List<Suggestion> list)
    {
      bool noDiffInFirst = true;
      bool tablePrefixDiff = false; // true, if there are different table prefixes 
      if (list.Count > 1)
      {
        for (int i = 1; i < list.Count; i++)
          if (list[i].prefix != list[0].prefix || list[i].dotOperator != list[0].dotOperator)
          {
            noDiffInFirst = false;
            break;
          }
        // Any two differing non-null table prefixes set tablePrefixDiff. Example: prefixes null,
        // "a", "a", "b" find the difference at i = 1, j = 3.
        for (int i = 0; i < list.Count; i++) // search first col.tableprefix != null
        {
          if (list[i].tblPrefix == null)
            continue;
          for (int j = i + 1; j < list.Count; j++) // search second col.tableprefix != null
            if (list[j].tblPrefix != null && list[j].tblPrefix != list[i].tblPrefix) tablePrefixDiff = true;
          if (tablePrefixDiff) break;
        }
      }

      foreach (Suggestion s in list)
      {
        // Category names are compared ignoring case; an unknown category is appended in lower case
        // and stays in the static list.
        int cat = categories.FindIndex(c => c.name.ToLower() == s.category.ToLower());
        if (cat < 0)
        {
          cat = categories.Count;
          categories.Add(new PopupCategory(s.category.ToLower()));
        }
        string prefix = "";
        string shownName = "";
        if (s.tblPrefix == null || !tablePrefixDiff)
        {
          prefix = s.prefix;
          // When the identifier is complete (not cut) and no dot was typed, the dot operator is
          // shown as part of the name; otherwise it goes into the insertion prefix.
          if (pi.ident != null && !pi.ident.cutToken && pi.dot == null)
            shownName = s.dotOperator;
          else
            prefix += s.dotOperator;
          shownName += s.name;
        }
        else
        {
          // With differing table prefixes, a prefixed item shows tblPrefix, dot operator and name,
          // and inserts with its prefix followed by a dot.
          prefix = s.prefix + ".";
          shownName = s.tblPrefix + s.dotOperator + s.name;
        }
        // An explanation beginning with "(" gets the shown name placed in front of it.
        string displayText = s.longExplanation != null && s.longExplanation.StartsWith("(") ? shownName : "";
        NameItem nameItem = new NameItem(
          null, s.dotOperator, prefix, !noDiffInFirst, shownName, true, displayText + s.longExplanation, s.shortExplanation, s.position);
        categories[cat].nameItems.Add(nameItem);
      }
    }

    /// <summary>
    /// Shared by every row and ordered: index 0 is the summary-line category, and the others are
    /// listed in this order, with later additions at the end.
    /// </summary>
    public static List<PopupCategory> categories = new List<PopupCategory>(20) { 
      new PopupCategory("Operator"), 
      new PopupCategory("Keyword"), 
      new PopupCategory("Prefix"), 
      new PopupCategory("Field"), 
      new PopupCategory("Relation"),
      new PopupCategory("Aggregate"),
      new PopupCategory("SQLkeyword"), 
      new PopupCategory("Common"),
      new PopupCategory("Special"), 
      new PopupCategory("Designer"), 
      new PopupCategory("Template"),
      new PopupCategory("Form"),
      new PopupCategory("Table"),    
      new PopupCategory("Enum"), 
      new PopupCategory("System")
    };

    /// <summary>
    /// A category name together with the items collected for it during one BuildSuggestions run.
    /// </summary>
    public class PopupCategory
    {
      public PopupCategory(string name) { this.name = name; }
      public string name;
      public List<NameItem> nameItems = new List<NameItem>(40);
    }

    #endregion
  }

  /// <summary>
  /// Pairs a token error with the editor text range of its token, so that Select can move the caret
  /// to it.
  /// </summary>
  public class TagToken
  {
    public TextRange TextRange;
    public TokenError TokenError;

    public TagToken(TextRange textRange, TokenError tokenError)
    {
      TextRange = textRange;
      TokenError = tokenError;
    }
  }
}
