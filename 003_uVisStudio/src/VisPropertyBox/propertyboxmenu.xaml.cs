/*
 * A WPF toolbar that sits above a property grid. It lets the user pick an open form and one of its
 * templates from two combo boxes, switch between categorized and alphabetical views, and add or
 * remove template properties. The combo selection handlers only act after the user has opened the
 * matching drop-down. The methods that fill or sync the combos clear those flags, so a selection
 * set from code is ignored. Adding a property fills a context menu from CreateCategories. Clicking
 * one of its items asks the controller to add the property, then moves focus to its formula
 * editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisTool;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using uVisStudio.VisDesigner;
using System.Windows.Media.Animation;

namespace uVisStudio.VisPropertyBox
{
    public partial class PropertyBoxMenu : UserControl
    {
        /// <summary>
        /// Shared controller that carries out the add and remove operations on template properties.
        /// </summary>
        private Controller controller = Controller.Instance;
        /// <summary>
        /// Must be assigned before SetupEvents runs and before the remove button is clicked,
        /// because both dereference it.
        /// </summary>
        public PropertyBoxTemplate PropertyGrid;
        /// <summary>
        /// One context menu reused by the add button; its items are cleared and rebuilt on each
        /// click.
        /// </summary>
        private ContextMenu popup = new ContextMenu();
        /// <summary>
        /// The template being edited; null means nothing is selected, and makeComboBoxesConsistent
        /// dereferences it without a check.
        /// </summary>
        public VisTool.Template CurrentTemplate;
        public VisComponent VisComponent;
        public RadioButton Categorized
        {
            get
            {
                return categorized;
            }
            set
            {
                categorized = value;
            }
        }
        public RadioButton Alphabetical
        {
            get
            {
                return alphabetical;
            }
            set
            {
                alphabetical = value;
            }
        }
        /// <summary>
        /// Groups properties under one category heading; Icon is a file name under the program's
        /// Icons folder, and an empty string means the menu items get no image.
        /// </summary>
        public class CategoryData
        {
            public string Name;
            public string Icon;
            public List<PropInfo> Properties = new List<PropInfo>();
            public CategoryData(string name, string icon) { 
                Name = name; 
                Icon = icon; 
            }
        }
        public Button NewPropertyButton
        {
            get
            {
                return addButton;
            }
        }
        public Button RemovePropertyButton
        {
            get
            {
                return removeButton;
            }
        }

        /// <summary>
        /// Besides loading the button images, this wires the combo events; the DropDownOpened
        /// handlers are what set the user-change flags read by the SelectionChanged handlers.
        /// </summary>
        public PropertyBoxMenu()
        {
            InitializeComponent();
            this.Background = ColorConstants.MenuBackGround();

            categoriesImage.Source = Properties.Resources.Properties.GetImage();
            abcImage.Source = uVisStudio.Properties.Resources.SortHS.GetImage();
            addImage.Source = uVisStudio.Properties.Resources.Add.GetImage();
            removeImage.Source = uVisStudio.Properties.Resources.Remove.GetImage();
            selectComponentImage.Source = Properties.Resources.selectImage.GetImage();
            deleteComponentImage.Source = Properties.Resources.deleteImage.GetImage();

            formComboBox.SelectionChanged += new SelectionChangedEventHandler(FormComboBoxSelectionChanged);
            templateComboBox.SelectionChanged += new SelectionChangedEventHandler(ComboBoxTemplateSelectionChanged);
            templateComboBox.DropDownOpened += new EventHandler(ComboBoxTemplateDropDownOpened);
            formComboBox.DropDownOpened += new EventHandler(FormComboBoxTemplateDropDownOpened);
        }

        /// <summary>
        /// Subscribes PropertyGrid handlers, so PropertyGrid must be non-null here; calling this
        /// twice subscribes each handler twice.
        /// </summary>
        public void SetupEvents()
        {
            
            Categorized.Checked += new System.Windows.RoutedEventHandler(PropertyGrid.Update);
            Alphabetical.Checked += new System.Windows.RoutedEventHandler(PropertyGrid.Update);
            deleteComponent.Click += new System.Windows.RoutedEventHandler(PropertyGrid.deleteThisComponent);
            highlightComponent.Click += new System.Windows.RoutedEventHandler(PropertyGrid.selectThisComponent);
        }

        public void CallRedoCommand(object sender, RoutedEventArgs e)
        {
            UndoManager.Redo();
        }

        public void CallUndoCommand(object sender, RoutedEventArgs e)
        {
            UndoManager.Undo();
        }

        /// <summary>
        /// True only after the user opens the template drop-down; cleared whenever the combos are
        /// filled or synced, so a SelectedItem set from code does not trigger highlighting.
        /// </summary>
        private bool userChanged = false;
        private bool formUserChanged = false;

        /// <summary>
        /// Re-selects the entries that match CurrentTemplate in both combos. The flags are cleared
        /// first so that the two assignments below return early in the SelectionChanged handlers.
        /// </summary>
        private void makeComboBoxesConsistent()
        {
            userChanged = false;
            formUserChanged = false;
            FormTemplate formTemplate = CurrentTemplate.FormTpl;
            // Items are KeyValuePair structs compared by value, so a freshly built pair with the
            // same key and value matches the existing item. The key must match the displayed key
            // exactly, so an ignored template's key carries the "    Ignore" suffix.
            KeyValuePair<string, FormTemplate> formEntry = new KeyValuePair<string, FormTemplate>(CurrentTemplate.FormTpl.Name, formTemplate);
            KeyValuePair<string, Template> templateEntry = new KeyValuePair<string, Template>(CurrentTemplate.Name + (CurrentTemplate.Ignore ? "    Ignore" : ""), CurrentTemplate);
            formComboBox.SelectedItem = formEntry;
            templateComboBox.SelectedItem = templateEntry;
        }

        /// <summary>
        /// Linear search by reference for the studio grid whose menu is this control; returns null
        /// when no registered grid owns it.
        /// </summary>
        public static StudioGrid FindStudioGrid(PropertyBoxMenu menu)
        {
            foreach (var grid in PropertyBoxManager.StudioGrids)
                if (menu == grid.Grid.menu) return grid;

            return null;

        }

        /// <summary>
        /// Picks what to select, in order of preference: the component of an existing selection box
        /// for the template, then the first instance of its row bundle, and otherwise the template
        /// itself.
        /// </summary>
        private void highlightSelectedTemplate(Template template)
        {
            SelectionBox selection;
            StudioGrid studioGrid = FindStudioGrid(this);
            VisComponent component = null;
            if (SelectionBox.selections.TryGetValue(template, out selection))
                component = selection.cmp;
            else if (template.RowBundle != null && template.RowBundle.Instances.Count > 0)
            {
                var bundle = template.RowBundle;
                if (bundle.Instances.Count > 0)
                    component = bundle.Instances[0].cmp;
            }
            if (component != null)
                TemplateHandler.SelectTemplate(component, studioGrid);
            else
                TemplateHandler.SelectTemplate(template, studioGrid);
        }

        private void ComboBoxTemplateDropDownOpened(object sender, EventArgs e)
        {
            userChanged = true;
        }

        private void FormComboBoxTemplateDropDownOpened(object sender, EventArgs e)
        {
            formUserChanged = true;
        }

        /// <summary>
        /// Ignores changes not started by the user. SelectedValue is the pair's Value because
        /// SelectedValuePath is "Value", and a FormTemplate is passed on as the template to
        /// highlight.
        /// </summary>
        private void FormComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!formUserChanged) return;
            FormTemplate template = formComboBox.SelectedValue as FormTemplate;
            if (template == null) return;
            highlightSelectedTemplate(template);
            makeComboBoxesConsistent();
        }

        private void ComboBoxTemplateSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!userChanged) return;

            if (templateComboBox.SelectedValue != null)
            {
                // The cast is valid because SelectedValuePath makes SelectedValue the Template
                // stored in the pair.
                Template template = (Template)templateComboBox.SelectedValue;
                highlightSelectedTemplate(template);
                makeComboBoxesConsistent();
            }
        }

        /// <summary>
        /// Rebuilds the combos for the template's form, then selects the template's entry;
        /// userChanged was cleared during the rebuild, so this selection does not highlight
        /// anything.
        /// </summary>
        public void SelectTemplate(Template template)
        {
            PopulateTemplateCombobox(template.FormTpl);
            KeyValuePair<string, Template> templateEntry = new KeyValuePair<string, Template>(template.Name + (template.Ignore ? "    Ignore" :""), template);
            templateComboBox.SelectedItem = templateEntry;
        }
        
        /// <summary>
        /// Rebuilds only the template combo, leaving the form combo as it is.
        /// </summary>
        public void SelectTemplateOnly(Template template)
        {
			PopulateOnlyTemplateCombobox(template);
			// As in SelectTemplate, an ignored template's key carries the "    Ignore" suffix.
			KeyValuePair<string, Template> templateEntry = new KeyValuePair<string, Template>(template.Name + (template.Ignore ? "    Ignore" : ""), template);
            templateComboBox.SelectedItem = templateEntry;
        }

        /// <summary>
        /// Clears the current selection, then rebuilds the form combo of every registered studio
        /// grid's menu, which includes this one if it is registered.
        /// </summary>
        public void Reset() {
            CurrentTemplate = null;
            VisComponent = null;
            templateComboBox.SelectedItem = null;
            foreach (var grid in PropertyBoxManager.StudioGrids)
                grid.Grid.menu.ResetFormComboBoxes();
        }

        /// <summary>
        /// Rebuilds the form list while keeping the form selected before. The selection is restored
        /// only if that form is still open and listed under its own Name.
        /// </summary>
        public void ResetFormComboBoxes()
        {
            formUserChanged = false;
            FormTemplate selectedFormTemplate = formComboBox.SelectedValue != null ? formComboBox.SelectedValue as FormTemplate : null;
            PopulateFormCombobox(selectedFormTemplate);
        }

        /// <summary>
        /// For each name in VisEngine.Forms, lists the first non-null form in that name's list that
        /// is open. Names whose lists hold no open form are left out, so a closed form drops out of
        /// the combo.
        /// </summary>
        private void PopulateFormCombobox(FormTemplate formTemplate)
        {
            formUserChanged = false;
            // The source is detached before the new list is built and assigned.
            formComboBox.ItemsSource = null;
            var formNames = new Dictionary<string, FormTemplate>();
            foreach (var formsByName in VisEngine.Forms)
            {
				List<FormTemplate> formList = formsByName.Value;
				if(formList != null)
				{
					for(int i = 0; i < formList.Count; i++)
					{
						if(formList[i] != null && formList[i].open)
						{
							formNames.Add(formsByName.Key, formList[i]);
							break;
						}
					}
				}
            }
            // The sorted query is deferred, so the combo enumerates it when binding, ordered by
            // key with the default string comparer.
            var sources = from v in formNames orderby v.Key ascending select v; 
            formComboBox.ItemsSource = sources;
            formComboBox.DisplayMemberPath = "Key";
            formComboBox.SelectedValuePath = "Value";
            // With no form to keep, the combo is left with no selection.
            if (formTemplate == null) return;
            // The pair matches an item only if formTemplate.Name equals the key it was listed
            // under in VisEngine.Forms.
            KeyValuePair<string, FormTemplate> entry = new KeyValuePair<string, FormTemplate>(formTemplate.Name, formTemplate);
            formComboBox.SelectedItem = entry;
        }

        /// <summary>
        /// Lists every template of the template's form, sorted by displayed key. An ignored
        /// template is shown with the "    Ignore" suffix, e.g. "Header" becomes "Header
        /// Ignore". Two templates that yield the same displayed key would make Dictionary.Add
        /// throw.
        /// </summary>
        private void PopulateOnlyTemplateCombobox(Template template)
        {
			FormTemplate formTemplate = template.FormTpl;
            userChanged = false;
			// 50 is only the initial capacity; the dictionary grows as needed.
			var templateNames = new Dictionary<string, Template>(50);
            foreach (KeyValuePair<string, Template> pair in formTemplate.Templates)
                templateNames.Add(pair.Key + (pair.Value.Ignore ? "    Ignore" : ""), pair.Value);
            var sources = from v in templateNames orderby v.Key ascending select v; 
            templateComboBox.ItemsSource = sources;
            templateComboBox.DisplayMemberPath = "Key";
            templateComboBox.SelectedValuePath = "Value";
			KeyValuePair<string, Template> templateEntry = new KeyValuePair<string, Template>(template.Name + (template.Ignore ? "    Ignore" : ""), template);
			templateComboBox.SelectedItem = templateEntry;
        }

        private void PopulateTemplateCombobox(Template template)
        {
            FormTemplate formTemplate = template.FormTpl;
			PopulateFormCombobox(formTemplate);
            PopulateOnlyTemplateCombobox(template);
        }

        /// <summary>
        /// Marking the opening event handled cancels it, so no context menu appears.
        /// </summary>
        private void PopupOpening(object sender, ContextMenuEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Groups a component's exposed properties, leaving out methods. Common, Special and
        /// EventHandler always come first, in that order, even when empty. Other categories are
        /// appended in the order first seen and get no icon. Within each category the sort uses
        /// Position, then Name: positions B=2, Z=1, A=1 give A, Z, B.
        /// </summary>
        public static List<CategoryData> CreateCategories(ComponentInfo cmpInfo)
        {

            var categories = new List<CategoryData>(10)
            {
                new CategoryData("Common", "field.png"),
                new CategoryData("Special", "special.png"),
                new CategoryData("EventHandler", "eventhandler.gif")
            };

            foreach (var prop in cmpInfo.PropertyByName)
            {
                if (prop.Value.VisAttribute.Exposed && prop.Value.VisAttribute.PropType != VisPropAtt.PropertyType.Method)
                {
                    string catName = prop.Value.VisAttribute.PropertyCategory;
                    // Category names are matched exactly, so names that differ only in case make
                    // separate categories.
                    var cat = categories.Find(delegate (CategoryData i) { return i.Name == catName; });
                    if (cat == null)
                    {
                        cat = new CategoryData(catName, "");
                        categories.Add(cat);
                    }
                    cat.Properties.Add(prop.Value);
                }
            }

            foreach (var cat in categories)
            {
                cat.Properties.Sort(delegate (PropInfo a, PropInfo b) { return (a.VisAttribute.Position.CompareTo(b.VisAttribute.Position) != 0) ? a.VisAttribute.Position.CompareTo(b.VisAttribute.Position) : a.Name.CompareTo(b.Name); });
            }

            return categories;
        }

        /// <summary>
        /// The menu is opened before it is filled; with no current template it stays open and
        /// empty.
        /// </summary>
        private void NewPropertyButtonClicked(object sender, RoutedEventArgs e)
        {
            popup.PlacementTarget = addButton;
            popup.Placement = PlacementMode.Bottom;
            popup.IsOpen = true;

            popup.Items.Clear();
            if (CurrentTemplate == null) return;

            Image designerImg = new Image();
            designerImg.Source = new BitmapImage(new Uri(VisEngine.ProgramDirectory + "\\Icons\\designer.png"));
            designerImg.Height = 13;
            designerImg.Width = 13;
            // The designer item has no Tag, so MenuItemClick receives a null PropInfo for it and
            // treats that as a request for a custom property.
            MenuItem designMI = new MenuItem();
            designMI.Header = "Designer...";
            designMI.Icon = designerImg;
            designMI.ToolTip = "Add a custom property";
            designMI.Click += MenuItemClick;
            popup.Items.Add(designMI);

            var categories = CreateCategories(CurrentTemplate.Info);
            foreach (CategoryData catData in categories)
            {
                foreach (PropInfo pi in catData.Properties)
                {
                    // The Name property is never offered for adding.
                    if (pi.Name == "Name") continue;
                    var att = pi.VisAttribute;
                    MenuItem menuItem = new MenuItem();
                    menuItem.Header = pi.Name; ;

                    Image image = new Image();
                    image.Width = 16;
                    image.Height = 16;
                    // Categories with an empty icon name get no image.
                    if (catData.Icon != "")
                        image.Source = new BitmapImage(new Uri(VisEngine.ProgramDirectory + "\\Icons\\" + catData.Icon));
                    menuItem.Icon = image;


                    // The long help text is preferred; the short help is the fallback when
                    // LongHelp is null.
                    menuItem.ToolTip = (att.LongHelp == null) ? att.ShortHelp : att.LongHelp;
                    // MenuItemClick reads this PropInfo back to know which property to add and
                    // which grid line to focus.
                    menuItem.Tag = pi;
                    menuItem.Click += MenuItemClick;
                    popup.Items.Add(menuItem);
                }
            }
        }


        /// <summary>
        /// After the controller adds the property, this scans every studio grid for the new line
        /// and focuses the first match. A designer request focuses the first designer property in
        /// any grid, whatever its template. Other requests must match the template, the property
        /// index, and the kind: value with value, event with event.
        /// </summary>
        private void MenuItemClick(object sender, RoutedEventArgs e)
        {
            if (CurrentTemplate == null) return;
            var menu = (MenuItem)sender;
            // The designer item has no Tag, so pi is null for it.
            var pi = menu.Tag as PropInfo;
            controller.AddTemplateProperty(CurrentTemplate, pi);
            foreach (var studioGrid in PropertyBoxManager.StudioGrids)
            {
                foreach (var categoryArea in studioGrid.Grid.Categories)
                {
                    foreach (var gridLine in categoryArea.Properties)
                    {
                        var gridProp = gridLine.Property.TemplateProperty;
                        if (pi == null)
                        {
                            if (gridProp is TplPropDesigner)
                            {
                                gridLine.formulaEditor.Focus();
                                return;
                            }
                        }
                        else
                        {
                            if (gridProp.tpl == CurrentTemplate)
                                if (gridProp.cmpPropIndex == pi.propIndex)
                                    if ((gridProp is TplPropValue && pi is ValueInfo) || (gridProp is TplPropEvent && pi is EvtInfo))
                                    {
                                        gridLine.formulaEditor.Focus();
                                        return;
                                    }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the selected property from the current template by its name. When the selected
        /// line has no property or the property has no name, it returns with no message; the
        /// message box appears only when no line is selected.
        /// </summary>
        private void RemovePropertyButtonClicked(object sender, RoutedEventArgs e)
        {
            var tpl = CurrentTemplate;
            if (PropertyGrid.SelectedProperty != null)
            {
                var prop = PropertyGrid.SelectedProperty.Property;
                if (prop == null || prop.TemplateProperty.Name == null)
                    return;
                controller.RemoveTemplateProperty(tpl, prop.TemplateProperty.Name);
                return;
            }
            
            MessageBox.Show("Select a property to delete", "uVis Studio");
        }
    }
}
