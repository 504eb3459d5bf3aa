/*
 * Builds and shows one template's property box. Show records the template and instance, hands them
 * to the menu, and calls Update. Update discards every category and line and rebuilds them from
 * the template's current properties. It first collects (property, category key) pairs, where the
 * key is "name|icon". When the menu is alphabetical it sorts them, then puts each line into the
 * Category whose Tag is its key, creating categories as new keys appear. Refresh only reloads the
 * data of the existing lines, so it is the cheaper path when no property was added or removed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using VisTool;
using uVisStudio.VisDesigner;

namespace uVisStudio.VisPropertyBox
{
    /// <summary>
    /// The property box of one template: its menu over one line per property that has a formula
    /// (or shows initially), grouped by category or, with the menu's Alphabetical button, in one
    /// list by name. The first category starts with the Name and Type lines.
    /// </summary>
    public class PropertyBoxTemplate : UserControl
    {
        public Template Template;
        public VisComponent Instance;
        public PropertyBoxMenu menu = new PropertyBoxMenu();
        public List<Category> Categories = new List<Category>();
        public PropertyGridLine SelectedProperty;
        public List<PropertyGridLine> listSelectedProperties = new List<PropertyGridLine>();
        readonly StackPanel categoryPanel = new StackPanel();

        /// <summary>
        /// The Type line and the designer lines have no attribute in the component's info, so these
        /// shared ones supply their help text; Line attaches one to each StudioProperty.
        /// </summary>
        static readonly VisPropAtt typeAtt = new VisPropAtt(VisPropAtt.PropertyType.Property, null) { ShortHelp = "The component type of the template" };
        static readonly VisPropAtt designerAtt = new VisPropAtt(VisPropAtt.PropertyType.Property, null) { ShortHelp = "A designer property: a formula of the template's own" };

        public PropertyBoxTemplate()
        {
            menu.PropertyGrid = this;
            menu.Categorized.IsChecked = true;
            menu.SetupEvents();
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(menu, Dock.Top);
            panel.Children.Add(menu);
            panel.Children.Add(categoryPanel);
            Content = panel;
        }

        public void Show(Template template, VisComponent instance)
        {
            Template = template;
            Instance = instance;
            menu.CurrentTemplate = template;
            menu.VisComponent = instance;
            menu.SelectTemplate(template);
            // Update takes a sender and event arguments only so it can serve as a button handler;
            // it uses neither, so null is passed.
            Update(null, null);
        }

        /// <summary>Builds the lines again from the template (also the handler of the menu's sort buttons).</summary>
        public void Update(object sender, RoutedEventArgs e)
        {
            categoryPanel.Children.Clear();
            Categories.Clear();
            // The lines are created again, so any selection held from the old lines is dropped
            // with them.
            SelectedProperty = null;
            listSelectedProperties.Clear();
            if (Template == null) return;
            // IsChecked is a nullable bool; a null (indeterminate) state counts as categorized.
            bool alphabetical = menu.Alphabetical.IsChecked == true;
            List<KeyValuePair<StudioProperty, string>> props = new List<KeyValuePair<StudioProperty, string>>();
            // The Type line edits no property of the component: this value is built here for
            // display only, and its formula is the type's name.
            TplProperty type = new TplPropValue(Template, null, typeof(string), PropertyKind.Designer) { Formula = Template.Info.Type.Name };
            props.Add(Line(new NameProperty(Template, Template.valPropArray[VisComponent.NameID], Instance), Template.Info.PropertyByName["Name"].VisAttribute, null));
            props.Add(Line(new TypeProperty(Template, type, Instance), typeAtt, null));
            foreach (PropertyBoxMenu.CategoryData data in PropertyBoxMenu.CreateCategories(Template.Info))
                foreach (PropInfo p in data.Properties)
                {
                    PropInfo info;
                    TplProperty tp = TplProperty.GetTemplateProperty(Template, p.Name, out info);
                    // Name is skipped because its line was added first; a property without a
                    // formula is listed only when its attribute asks to show initially.
                    if (p.Name == "Name" || tp == null || (tp.Formula == null && !p.VisAttribute.ShowInitially)) continue;
                    // The template's Rows property gets its own line type; the category key joins
                    // the category's name and icon, split again when the Category is made.
                    props.Add(Line(tp == Template.propRows ? new RowsProperty(Template, tp, Instance) : new StudioProperty(Template, tp, Instance), p.VisAttribute, data.Name + "|" + data.Icon));
                }
            foreach (TplPropDesigner d in Template.DesignProperties.Values)
                props.Add(Line(new StudioProperty(Template, d, Instance), designerAtt, "Designer|designer.png"));
            // Name and Type stay first.
            if (alphabetical)
                props.Sort(2, props.Count - 2, Comparer<KeyValuePair<StudioProperty, string>>.Create((a, b) =>
                    string.Compare(a.Key.TemplateProperty.Name, b.Key.TemplateProperty.Name, System.StringComparison.OrdinalIgnoreCase)));
            Category category = null;
            foreach (KeyValuePair<StudioProperty, string> kv in props)
            {
                // In alphabetical mode every line goes into one "Properties" category, whose key
                // has no "|" and so no icon; a null key, as Name and Type have, falls into Common.
                string name = alphabetical ? "Properties" : (kv.Value ?? "Common|field.png");
                // Another category is looked up only when the key changes. Because Find reuses an
                // existing one, keys in the order Common, Special, Common add the third line to
                // the first Common category instead of making a second.
                if (category == null || (!alphabetical && category.Tag as string != name))
                {
                    category = Categories.Find(c => c.Tag as string == name);
                    if (category == null)
                    {
                        category = new Category(name.Split('|')[0], name.Contains("|") ? name.Split('|')[1] : "") { Tag = name };
                        Categories.Add(category);
                        categoryPanel.Children.Add(category);
                    }
                }
                PropertyGridLine line = new PropertyGridLine(this, kv.Key);
                // A new line reads its formula and value from the property before it is added to
                // the category.
                line.UpdateData(kv.Key);
                category.Add(line);
            }
        }

        static KeyValuePair<StudioProperty, string> Line(StudioProperty property, VisPropAtt attr, string category)
        {
            // Stores the attribute on the property itself, then pairs it with its category key for
            // Update.
            property.attr = attr;
            return new KeyValuePair<StudioProperty, string>(property, category);
        }

        /// <summary>Shows the values and formulas again, for the lines as they are.</summary>
        public void Refresh()
        {
            foreach (Category c in Categories)
                foreach (PropertyGridLine line in c.Properties)
                    line.UpdateData(line.Property);
        }

        public void deleteThisComponent(object sender, RoutedEventArgs e)
        {
            if (Template != null)
                Controller.Instance.DeleteTemplates(new List<Template> { Template });
        }

        /// <summary>Selects the box's component on its form: the shown instance, else the first row's.</summary>
        public void selectThisComponent(object sender, RoutedEventArgs e)
        {
            VisComponent cmp = Instance;
            // With no instance shown, the component of the template's first row is used, if the
            // template has any rows.
            if (cmp == null && Template != null && Template.RowBundle != null && Template.RowBundle.Instances.Count > 0)
                cmp = Template.RowBundle.Instances[0].cmp;
            if (cmp == null) return;
            // The existing selection boxes are removed, so this component ends up selected alone.
            SelectionBox.DeleteAll();
            SelectionBox.selected = new SelectionBox(cmp);
        }
    }
}
