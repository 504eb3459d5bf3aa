namespace uVisStudio.VisDatamap
{
    #region imports
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using uVisStudio.Properties;
    using VisTool;
    using Path = System.Windows.Shapes.Path;
    using Canvas = System.Windows.Controls.Canvas;
    using Label = System.Windows.Controls.Label;
    using System.Windows.Threading;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    #endregion

    /// <summary>
    /// Interaction logic for VisualDatamapUC.xaml
    /// </summary>
    public partial class VisualDatamapUC : UserControl
    {

        #region Fields
        /// <summary>
        /// Boxes in iteration order; DrawEverything draws them last-to-first-on-top, so the most
        /// recently clicked box, moved to the end, is painted above the others.
        /// </summary>
        private List<BoxEntity> entities = new List<BoxEntity>();
        private List<Relation> relations = new List<Relation>();
        private List<RelationSelector> relationSelectors = new List<RelationSelector>();
        /// <summary>
        /// Maps the table name of a drawn box to the box. It is cleared and rebuilt on every redraw,
        /// so a name stored in selectedBox stays valid only if the same name is added again.
        /// </summary>
        private Dictionary<string, BoxEntity> borderDictionary = new Dictionary<string, BoxEntity>();
        /// <summary>
        /// Cursor offset inside the grabbed box at mouse-down, subtracted during a drag so the box
        /// keeps the same grip point instead of jumping its corner to the cursor.
        /// </summary>
        private Point relativeControlPosition;
        /// <summary>
        /// Table name of the box under the left button, or null. The mouse-move handler clears it
        /// whenever the button is up.
        /// </summary>
        private string selectedBox;
        private Relation selectedRelation;
        // The flag keeps track of whether or not something to do with the box layout has been newly saved
        private bool LayoutChanged = false;
        // State field used when a window is resized
        private resizeStruct isResizing = null;
        private bool isDragging = false;

        // Design time
        private int BE_MinHeight = 22;
        private int BE_MinWidth = 40;
        private Color connectorColor = Colors.Black;
        private Color connectorColor_selected = Colors.Tomato;
        private Brush connectorBrush = Brushes.Black;
        private Brush boxBrush = Brushes.Ivory;
        private Brush boxBorderBrush = Brushes.DarkRed;
        private int connectorThickness = 2;
        private Thickness boxBorderThickness = new Thickness(1);
        /// <summary>
        /// Diameter of the "one" end marker. Half of it is also the line shortening used at a "one"
        /// end.
        /// </summary>
        private int circleSize = 8;

        // Struct for keeping track of the states for resizing of BoxEntities
        private class resizeStruct
        {
            /// <summary>
            /// Edge or corner being dragged. No means the press landed inside the margin band of no
            /// edge.
            /// </summary>
            public resizing resize_dir;
            public int curr_width;
            public int curr_height;
            public int min_width;
            public int min_height;
            public int top;
            public int bottom;
            public int left;
            public int right;
            /// <summary>
            /// Screen-independent mouse position at press time, relative to this control. Sizes are
            /// computed as the pixel distance from here added to curr_width or curr_height. (-1,-1)
            /// means no press was recorded.
            /// </summary>
            public Point resizePoint;

            public resizeStruct() {
                resize_dir = resizing.No;
                curr_width = 0;
                curr_height = 0;
                min_width = 150;
                min_height = 20;
                top = 0;
                bottom = 0;
                left = 0;
                right = 0;
                resizePoint = new Point(-1,-1);
            }

            public resizeStruct(resizing _resize_dir, int _curr_width, int _curr_height, int _min_width, int _min_height, int _top, int _bottom, int _left, int _right, Point _resizePoint) {
                resize_dir = _resize_dir;
                curr_width = _curr_width;
                curr_height = _curr_height;
                min_width = _min_width;
                min_height = _min_height;
                top = _top;
                bottom = _bottom;
                left = _left;
                right = _right;
                resizePoint = _resizePoint;
            }
        };

        /// <summary>
        /// Compass direction of the grabbed edge: N is the top edge and W the left edge; combined
        /// letters are corners.
        /// </summary>
        public enum resizing { No, N, NE, E, SE, S, SW, W, NW };

        // Keeps track of the relation being clicked on
        public class RelationSelector
        {
            private Relation relation;
            private Point position;
            private bool isSource;
            private VisualDatamapUC datamap;
            
            /// <summary>
            /// position_center is the centre of the 10x10 handle. Draw offsets the handle by 5 so
            /// it sits centred on that point.
            /// </summary>
            public RelationSelector(Relation rel, Point position_center, bool isSource, VisualDatamapUC datamap)
            {
                relation = rel;
                position = position_center;
                this.isSource = isSource;
                this.datamap = datamap;
            }
            
            // When clicked on a relation a property is marked as the one last clicked on
            public void ClickMe(Object sender, MouseButtonEventArgs e) {
                // Only records the selection. The red highlight appears on the next
                // DrawEverything, which compares Source and Sink with selectedRelation.
                datamap.selectedRelation = this.relation;
            }

            public void Draw() {
                
                Border border = new Border() {
                    Name = this.ToString() + isSource.ToString().ToLower(),
                    Width = 10,
                    Height = 10,
                    Background = Brushes.White, 
                    CornerRadius = new CornerRadius(0),
                    BorderBrush = Brushes.Tomato,
                    BorderThickness = new Thickness(1),
                    Tag = this
                };

                // Register event -- only concerned with mouse clicks
                border.MouseLeftButtonDown += this.ClickMe;

                datamap.designerCanvas.Children.Add(border);
                // Shift by half the 10-unit size so the square is centred on position rather than
                // hanging from it.
                Canvas.SetLeft(border, position.X - 5);
                Canvas.SetTop(border, position.Y - 5);

            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor 
        /// Initializes the entities (the grid boxes you see)
        /// </summary>
        public VisualDatamapUC()
        {
            // Must run first: the event hookups below and StudioBase.datamap consumers expect
            // designerCanvas to exist.
            InitializeComponent();
            // Static reference to this instance is used for calls into this class from event subscribers
            // Divorcing of methods from the components that contain them -- or vice versa
            StudioBase.datamap = this;
            this.MouseMove += new MouseEventHandler(CanvasMouseMove);
            this.MouseLeftButtonUp += new MouseButtonEventHandler(CanvasMouseUp);
            OpenFileCommand.MapFileOpened += new EventHandler(MapFileOpened);
            selectedRelation = null;
            // Gives the user a final chance to save an unsaved layout when the application closes.
            this.Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
        }

        #endregion

        #region Eventhandling for menuitems, buttons, etc

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e) {
            SaveSetup();
        }

        /// <summary>
        /// Eventhandler invoked by OpenFileCommand
        /// </summary>
        private void MapFileOpened(object sender, EventArgs e)
        {
            // Order matters: the boxes are built with default positions, drawn once so each box
            // gets its connection points, and then any saved layout overwrites positions and
            // triggers the final redraw.
            CreateEntities();
            DrawEverything();
            RetrieveSetup();
        }

        private void SetCanvasSizeStandard() {            
            // Canvas side grows with the square root of the table count, so the area grows roughly
            // linearly. For example, 16 tables give 150 × 4 = 600.
            double size = 150.0 * Math.Sqrt(VisEngine.DataMaps[0].getTableNames().Count);            
            this.Width = size;
            this.Height = size;
            this.MinHeight = size;
            this.MinWidth = size;
        }

        #endregion

        #region Entities and drawing


        /// <summary>
        /// Rebuilds all boxes and relations from the first data map. With no map or no table list
        /// it returns after the clears, leaving an empty diagram.
        /// </summary>
        public void CreateEntities()
        {
            entities.Clear();
            relations.Clear();
            borderDictionary.Clear();
            // Boxes indexed by table name so relations can find both ends. A duplicate table name
            // would throw in Add.
            Dictionary<string, BoxEntity> boxesByName = new Dictionary<string, BoxEntity>();
            if (VisEngine.DataMaps[0] == null) return;
            List<string> tables = VisEngine.DataMaps[0].getTableNames();
            if (tables == null) return;
            // Row wrap limit. Boxes are placed every 200 units, and the 150 subtracted is one box
            // width, so a row ends before a box would extend past 200·√n. For example, 9 tables
            // give 600 − 150 = 450, so the boxes sit at left 5, 205 and 405, then the layout wraps
            // to the next row.
            int max_width = (int)(200 * Math.Sqrt(VisEngine.DataMaps[0].getTableNames().Count)) - (150);
            int left = 5;
            int top = 0;

            foreach (string name in tables)
            {
                // Each table must have an entry in PKList; a missing key throws and aborts the
                // whole build.
                string primaryKey = DataMap.PKList[name];
                List<string> fields = new List<string>();

                foreach (KeyValuePair<string, Column> kvp in VisEngine.DataMaps[0].Tables[name].Columns)
                {
                    // The primary key is shown separately as the first line in the box, so it is
                    // left out of the field list.
                    if (kvp.Key != primaryKey)
                        fields.Add(kvp.Key);
                }

                // Expanded height allows 20 units per non-key field plus 45 for the title bar and
                // key line. For example, 3 fields give 105.
                int height_expanded = fields.Count * 20 + 45;
                int height_collapsed = 30;

                // Rows are 100 units apart. Taller expanded boxes can overlap the next row until
                // the user moves them.
                BoxEntity b = new BoxEntity(name, primaryKey, left, 5 + top * 100, 150, height_expanded, height_collapsed, fields);
                boxesByName.Add(b.Name, b);

                left = left + 200;
                if (left > max_width)
                {
                    left = 5;
                    top++;
                }

            }

            // Match the relations in VisToolKernel with the boxes
            foreach (string tableName in tables)
            {
                // Every ordered pair, including a table with itself, is checked. Only the first
                // relationship between a pair becomes a connector.
                BoxEntity be = boxesByName[tableName];
                foreach (string otherTable in tables)
                {
                    if (VisEngine.DataMaps[0].GetRelations(tableName, otherTable).Count > 0)
                    {
                        Relationship r = VisEngine.DataMaps[0].GetRelations(tableName, otherTable)[0];
                        BoxEntity other = boxesByName[otherTable];
                        if (r.Cardinality == CardinalityType.onemany)
                        {
                            // The other table is the source and the current table the sink. The
                            // cardinality name is copied directly across, so the type is read from
                            // the other table toward this one.
                            Relation rel = new Relation(other, be, CardinalityType.onemany);
                            relations.Add(rel);
                        }
                        else if (r.Cardinality == CardinalityType.manyone)
                        {
                            Relation rel = new Relation(other, be, CardinalityType.manyone);
                            relations.Add(rel);
                        }
                        else if (r.Cardinality == CardinalityType.oneone)
                        {
                            Relation rel = new Relation(other, be, CardinalityType.oneone);
                            relations.Add(rel);
                        }
                        else if (r.Cardinality == CardinalityType.manymany)
                        {
                            Relation rel = new Relation(other, be, CardinalityType.manymany);
                            relations.Add(rel);
                        }
                        else
                        {
                            Relation rel = new Relation(other, be, CardinalityType.unknown);
                            relations.Add(rel);
                        }

                    }

                }
                // Box order in entities follows table order. Boxes are added here, after their
                // relations, but that has no effect because the relations hold references to the
                // boxes.
                this.entities.Add(be);
            }

            // Remove duplicates of relations
            int i = 0;
            // When a relation equals a later one, the earlier copy is removed. The last occurrence
            // of each duplicate survives, which keeps the relative order of the survivors.
            while (i < relations.Count)
            {
                bool duplicate = false;
                for (int t = i + 1; t < relations.Count; t++)
                {
                    if (relations[i].Equals(relations[t])) duplicate = true;
                }
                // The index is not advanced after a removal, because the next element has slid
                // into position i.
                if (duplicate) relations.RemoveAt(i);
                else i = i + 1;
            }

            // relationSelectors is never cleared, so selectors pile up with each rebuild. All
            // start at (0,0) as source=false.
            foreach (Relation r in relations)
            {
                RelationSelector rs = new RelationSelector(r,new Point(0,0),false, this);
                relationSelectors.Add(rs);
            }


        }

        /// <summary>
        /// Connection points must be regenerated before the relations are drawn, because drawing a
        /// relation consumes (removes) the points it uses. Connectors go onto the canvas before the
        /// boxes so the boxes cover the line ends.
        /// </summary>
        public void DrawEverything()
        {
            designerCanvas.Children.Clear();
            borderDictionary.Clear();
            foreach (BoxEntity entity in entities)
            {
                entity.MakeConnectionPoints();
            }
            foreach (Relation relation in relations)
            {
                DrawClosestConnectionWithConnectionPoints(relation);
            }
            foreach (BoxEntity box in entities)
            {
                // Boxes that once failed to draw stay hidden for the rest of the session, because
                // disabled is never reset here.
                if (!box.disabled)
                    DrawBoxEntity(box);
            }
        }

        #endregion

        #region Event handling
        public void RightClickOnCanvas(Object sender, MouseButtonEventArgs e) {
            // Without an application directory there is nowhere to put the .visER file, so no
            // layout menu is offered.
            if (VisEngine.ApplicationDirectory == "") return;
            System.Windows.Forms.ListView listBox = new System.Windows.Forms.ListView();
            listBox.Items.Add("Save layout");
            listBox.Items.Add("Retrieve layout");
            listBox.Items.Add("Cancel");
            listBox.MultiSelect = false;
            // Three rows of about 16 units each, one per item.
            listBox.Height = 16 * 3;
            listBox.View = System.Windows.Forms.View.SmallIcon;
            listBox.Activation = System.Windows.Forms.ItemActivation.OneClick;
            listBox.ItemActivate += setup_listView_ItemActivate;
            System.Windows.Forms.ToolStripDropDown popupMenu = new System.Windows.Forms.ToolStripDropDown();
            popupMenu.ImageScalingSize = new System.Drawing.Size(0, 0);
            popupMenu.ShowItemToolTips = true;
            popupMenu.AutoSize = false;
            popupMenu.Margin = System.Windows.Forms.Padding.Empty;
            popupMenu.Padding = System.Windows.Forms.Padding.Empty;
            System.Windows.Forms.ToolStripControlHost host = new System.Windows.Forms.ToolStripControlHost(listBox);
            host.Margin = System.Windows.Forms.Padding.Empty;
            host.Padding = System.Windows.Forms.Padding.Empty;
            host.AutoSize = false;
            host.Size = listBox.Size;
            host.ToolTipText = "\"Save setup\" saves the current positions and sizes of \n" +
            				   "the tables (the boxes representing database tables) for \n" +
                               " recreating of this setup in another session of Vistool.\n\n" +
                               "\"Retrieve setup\" loads the setup that was previously saved \n" +
                               "for this datamap, and repositions and resizes the boxes.";

            popupMenu.Size = listBox.Size;
            popupMenu.Items.Add(host);

            // Retrieve mouse position to use in constructor for Popup
            Point pp = this.PointToScreen(Mouse.GetPosition(this));
            // A WinForms popup takes integer screen coordinates, so the WPF position is converted
            // to screen space and truncated.
            popupMenu.Show((int)pp.X, (int)pp.Y);
        }

        public void setup_listView_ItemActivate(Object sender, EventArgs e) {
            System.Windows.Forms.ListView listView = sender as System.Windows.Forms.ListView;
            string name = listView.SelectedItems[0].ToString();
            // Strips the wrapper text that the item's ToString puts around its label, leaving only
            // the item text for comparison below. "Cancel" matches neither branch and only closes
            // the popup.
            name = name.Substring(15, name.Length - 16);

            if (name.Equals("Save layout")) {
                SaveSetup();
            } else if (name.Equals("Retrieve layout")) {
                RetrieveSetup();
            }
            System.Windows.Forms.ToolStripDropDown parent = listView.Parent as System.Windows.Forms.ToolStripDropDown;
            // The host control's parent is the drop-down; closing it dismisses the popup whichever
            // item was picked.
            parent.Close();
        }
        
        /// <summary>
        /// Cleans up the datamap.
        /// </summary>
        public void Clean()
        {
            // The save prompt comes before the lists are cleared, because the save writes from
            // entities.
            SaveSetup();
            relations.Clear();
            entities.Clear();
        }
        #endregion

        #region Saving and retrieving metadata for datamap positioning using .visER files
        // Saving, retrieving, reading and writing .visER files for keeping track of datamap layout
        public void SaveSetup()
        {
            // The .visER file lives beside the application as "<MapFile>.visER", with one file per
            // map name.
            if (VisEngine.ApplicationDirectory == "") return;
            if (!LayoutChanged) return;
            MessageBoxResult dialogResult = MessageBox.Show("Save the datamap layout?", "Save datamap layout?", MessageBoxButton.YesNo);
            if (dialogResult == MessageBoxResult.No) return;
            // Create new file, overwriting any existing .visER-file.
            StreamWriter stream = new StreamWriter(VisEngine.ApplicationDirectory + "\\" + VisEngine.MapFile + ".visER");
            stream.WriteLine("' Positioning and sizing of box entities for \"" + VisEngine.MapFile + ".vis\"" +
                "\n' Created " + DateTime.Now.ToString());
            stream.Close();
            using (StreamWriter outputFile = System.IO.File.AppendText(VisEngine.ApplicationDirectory + "\\" +
                                        VisEngine.MapFile + ".visER"))
            {
                outputFile.WriteLine("-------------------------------------------------");
                foreach (BoxEntity boxEntity in entities)
                {
                    writeBoxEntity(boxEntity, outputFile);
                }

                outputFile.Close();
            }
        }

        public void RetrieveSetup()
        {
            // Cleared before loading, so the positions applied from the file do not count as
            // unsaved changes.
            LayoutChanged = false;
            FileInfo visERFile = new FileInfo(VisEngine.ApplicationDirectory + "\\" + VisEngine.MapFile + ".visER");
            if (visERFile.Exists)
            {
                using (StreamReader stream = new StreamReader(VisEngine.ApplicationDirectory + "\\" + VisEngine.MapFile + ".visER"))
                {
                    ReadvisER(stream);
                }
            }
            // Redraws even when no file exists, so the default layout from CreateEntities is
            // shown.
            DrawEverything();
        }

        /// <summary>
        /// Writes one block as "Key: value" lines ending in a dashed separator. The key names must
        /// match the cases in ReadvisER exactly.
        /// </summary>
        private void writeBoxEntity(BoxEntity box, StreamWriter stream)
        {
            stream.WriteLine("BoxEntity: " + box.Name);
            stream.WriteLine("Top: " + box.Top.ToString());
            stream.WriteLine("Left: " + box.Left.ToString());
            stream.WriteLine("Width: " + box.Width.ToString());
            stream.WriteLine("Height: " + box.Height.ToString());
            stream.WriteLine("fieldsVisible: " + box.FieldsVisible.ToString());
            stream.WriteLine("height_expanded: " + box.height_expanded.ToString());
            stream.WriteLine("height_collapsed: " + box.height_collapsed.ToString());
            stream.WriteLine("-------------------------------------------------");
            stream.Flush();
        }

        /// <summary>
        /// Parses "Key: value" lines into the box named by the most recent BoxEntity line. Values
        /// that follow an unknown box name are ignored because tb is null. A bad number or a short
        /// line is logged and skipped without stopping the rest of the file.
        /// </summary>
        private void ReadvisER(StreamReader stream)
        {
            string str;
            BoxEntity tb = null;
            // Since the datamap isn't guaranteed to contain all and only those tables that are recorded in any .visER-file,
            // the items of entities that are not in the .visER-file formula are kept in a list, which will then be the default values.
            // If saving over an old map this will also ensure that tables that are no longer in it will be removed.
            List<BoxEntity> deletionList = entities.ToList<BoxEntity>();
            while ((str = stream.ReadLine()) != null)
            {
                if ( str.StartsWith("-") || str.StartsWith("'") ) continue;
                // A line with no ": " yields a single part, so strParts[1] throws and is caught
                // below.
                var strParts = str.Split(new string[] { ": " }, StringSplitOptions.RemoveEmptyEntries);
                try {
                    switch (strParts[0]) {
                        case "BoxEntity":
                            // Matches names exactly as stored in the box, before any
                            // space-to-underscore change.
                            tb = deletionList.Find(i => i.Name == strParts[1]);
                            break;
                        case "Top":
                            if (tb != null) tb.Top = Int32.Parse(strParts[1]);
                            break;
                        case "Left":
                            if (tb != null) tb.Left = Int32.Parse(strParts[1]);
                            break;
                        case "Width":
                            if (tb != null) tb.Width = Int32.Parse(strParts[1]);
                            break;
                        case "Height":
                            if (tb != null) tb.Height = Int32.Parse(strParts[1]);
                            break;
                        case "fieldsVisible":
                            // Only the flag: the Height line before it holds the saved height,
                            // and the heights of both states come after it.
                            if (tb != null) tb.fieldsVisible = Boolean.Parse(strParts[1]);
                            break;
                        case "height_expanded":
                            if (tb != null) tb.height_expanded = Int32.Parse(strParts[1]);
                            break;
                        case "height_collapsed":
                            if (tb != null) tb.height_collapsed = Int32.Parse(strParts[1]);
                            break;
                        default:
                            break;
                    }
                } catch (Exception e) {
                    Console.WriteLine("Something went wrong in ReadvisER() " + e.ToString());
                }
            }

            // The caller's using block also disposes the stream. A second close is harmless for
            // StreamReader.
            stream.Close();
        }
        #endregion        

        #region Mouse

        public void ExpandButtonClicked(object sender, MouseButtonEventArgs e)
        {
            LayoutChanged = true;
            // Climbs image → title panel → main panel → Border. This depends on the tree built in
            // DrawBoxEntity, and any change to that nesting breaks the cast.
            Border tempBorder = (Border)((Panel)((StackPanel)((Image)sender).Parent).Parent).Parent;
            string boxEntityName = tempBorder.Name;
            BoxEntity current_boxEntity = (BoxEntity)tempBorder.Tag;

            if (current_boxEntity == null)
            {
                MessageBox.Show("There is no BoxEntity with the name: " + boxEntityName);
            }
            else
            {
                // Turn visibility for fields of BoxEntity 
                current_boxEntity.FieldsVisible = !current_boxEntity.FieldsVisible;
                // Resets the double-click timestamp so this click cannot pair with a later one and
                // toggle the fields again.
                current_boxEntity.last_clicked = DateTime.MinValue;
                // Reset states for mouse events, created to avoid scrolling mishaps
                isDragging = false;
                isResizing = null;
                // Draw again
                DrawEverything();
                // Lets not propagate this event any further up the graphical hierarchy.
                e.Handled = true;
            }
        }

        public void MouseEnterExpandButtonBoxEntity(object sender, EventArgs e)
        {
            if (Mouse.LeftButton != MouseButtonState.Pressed) this.Cursor = Cursors.Hand;
        }
        public void MouseExitExpandButtonBoxEntity(object sender, EventArgs e)
        {
            if (Mouse.LeftButton != MouseButtonState.Pressed) this.Cursor = Cursors.Arrow;
        }


        /// <summary>
        /// Handles the MouseMove event. Is invoked continuously when a mouse cursor is over a BoxEntity.
        /// </summary>
        private void CanvasMouseMove(object sender, MouseEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                if (selectedBox == null) return;
                // selectedBox is a table name. After a redraw it still resolves because the same
                // names are re-added.
                BoxEntity selectedEntity = borderDictionary[selectedBox];

                // Move a BE around on the canvas
                if ((isResizing == null || isResizing.resize_dir == resizing.No) 
                     && isDragging) {
                    // Position is read relative to designerCanvas, while resizing below uses this
                    // control. The two coordinate spaces differ once the view is scrolled.
                    Point p = Mouse.GetPosition(designerCanvas);
                    if (selectedEntity.Left != (int)p.X - (int)relativeControlPosition.X) {
                        selectedEntity.Left = (int)p.X - (int)relativeControlPosition.X;
                        LayoutChanged = true;
                    }
                    if (selectedEntity.Top != (int)p.Y - (int)relativeControlPosition.Y) {
                        selectedEntity.Top = (int)p.Y - (int)relativeControlPosition.Y;
                        LayoutChanged = true;
                    }
                    DrawEverything();
                } 
                // ... or change the size of a BE.
                else if (isResizing != null && isResizing.resize_dir != resizing.No) {              
                    Point p = Mouse.GetPosition(this);
                    if (isResizing.resize_dir == resizing.N  || isResizing.resize_dir == resizing.NE || 
                        isResizing.resize_dir == resizing.NW){
                        // For a top-edge drag, moving the mouse up by d grows the height by d. The
                        // top snaps to the mouse Y only when the result is at least BE_MinHeight,
                        // so the box never shrinks past the limit or moves without resizing. For
                        // example, a press at y=100 with height 80 and the mouse at 90 gives 90.
                        int change = (int)isResizing.resizePoint.Y - (int)p.Y + isResizing.curr_height;
                        if (change >= BE_MinHeight) {
                            if (selectedEntity.Height != change) {
                                selectedEntity.Height = change;
                                selectedEntity.Top = (int)p.Y;
                                LayoutChanged = true;
                            }
                        }
                    }
                    if (isResizing.resize_dir == resizing.S || isResizing.resize_dir == resizing.SE ||
                        isResizing.resize_dir == resizing.SW) {
                        int change = (int)p.Y - (int)isResizing.resizePoint.Y + isResizing.curr_height;
                        // Bottom and right edges clamp to the minimum instead of rejecting the
                        // move, because their top and left corners stay fixed.
                        change = change < BE_MinHeight ? BE_MinHeight : change;
                        if (selectedEntity.Height != change) {
                            selectedEntity.Height = change;
                            LayoutChanged = true;
                        }
                    }
                    if (isResizing.resize_dir == resizing.W || isResizing.resize_dir == resizing.SW ||
                        isResizing.resize_dir == resizing.NW) {
                        int change = (int)isResizing.resizePoint.X - (int)p.X + isResizing.curr_width;
                        if (change >= BE_MinWidth) {
                            if (selectedEntity.Width != change) {
                                selectedEntity.Width = change;
                                selectedEntity.Left = (int)p.X;
                                LayoutChanged = true;
                            }
                        }
                    }
                    if (isResizing.resize_dir == resizing.E || isResizing.resize_dir == resizing.SE ||
                        isResizing.resize_dir == resizing.NE) {
                        int change = (int)p.X - (int)isResizing.resizePoint.X + isResizing.curr_width;
                        change = change < BE_MinWidth ? BE_MinWidth : change;
                        if (selectedEntity.Width != change) {
                            selectedEntity.Width = change;                            
                            LayoutChanged = true;
                        }
                    }

                    // The new height is remembered for whichever state (expanded or collapsed) is
                    // showing, so toggling later restores it.
                    if (selectedEntity.FieldsVisible) selectedEntity.height_expanded = selectedEntity.Height; else selectedEntity.height_collapsed = selectedEntity.Height;
                    DrawEverything();
                }
            } 
            else {
                // The button is released but no mouse-up reached us, for example when released
                // outside. Dropping the selection prevents a stale drag.
                selectedBox = null;
            }
        }

        /// <summary>
        /// Handle the end of a dragging motion. when mouse button is released
        /// </summary>
        public void CanvasMouseUp(object sender, MouseEventArgs e)
        {
            // Redraws before the state is reset; the flags below make the next move a plain hover
            // again.
            DrawEverything();
            isResizing = null;
            isDragging = false;

        }

        /// <summary>
        /// Revert back to arrow shape when mouse is no longer containing a BE. 
        /// </summary>
        private void BorderMouseHoverExit(object sender, MouseEventArgs e) {
            if (Mouse.LeftButton != MouseButtonState.Pressed) this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Checks if mouse is within a certain distance of the side of a BE.
        /// </summary>
        private void BorderMouseHoverMargin(object sender, MouseEventArgs e) {
            // The cursor keeps the shape chosen at mouse-down for the whole gesture.
            if (isResizing != null || isDragging) return;
            Border border = (Border)sender;
            BoxEntity boxEntity = (BoxEntity)border.Tag;
            Point p = Mouse.GetPosition(this);
            resizeStruct st = new resizeStruct();
            st.top = boxEntity.Top;
            st.left = boxEntity.Left;
            st.right = boxEntity.Left + boxEntity.Width;
            st.bottom = boxEntity.Top + boxEntity.Height;
            int margin = 6;
            // margin is the band of 6 units on either side of an edge. Bottom wins over top and
            // right wins over left when a box is narrower than twice the margin.
            if (Math.Abs(p.Y - st.top) < margin) st.resize_dir = resizing.N;
            if (Math.Abs(p.Y - st.bottom) < margin) st.resize_dir = resizing.S;
            if (Math.Abs(p.X - st.left) < margin) st.resize_dir = st.resize_dir == resizing.N ? resizing.NW : st.resize_dir == resizing.S ? resizing.SW : resizing.W;
            if (Math.Abs(p.X - st.right) < margin) st.resize_dir = st.resize_dir == resizing.N ? resizing.NE : st.resize_dir == resizing.S ? resizing.SE : resizing.E;

            if (st.resize_dir == resizing.N || st.resize_dir == resizing.S) this.Cursor = Cursors.SizeNS;
            else if (st.resize_dir == resizing.W || st.resize_dir == resizing.E) this.Cursor = Cursors.SizeWE;
            else if (st.resize_dir == resizing.NW || st.resize_dir == resizing.SE) this.Cursor = Cursors.SizeNWSE;
            else if (st.resize_dir == resizing.NE || st.resize_dir == resizing.SW) this.Cursor = Cursors.SizeNESW;
            else if (Mouse.LeftButton != MouseButtonState.Pressed && this.Cursor != Cursors.Hand) this.Cursor = Cursors.Arrow;

        }

        /// <summary>
        /// Indicate that a dragging motion may start. When left mouse button is depressed.
        /// </summary>
        private void BorderMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            Border border = (Border)sender;
            BoxEntity boxEntity = (BoxEntity)border.Tag;
            // Move to the end of the list, both graphically and in preferred order of iteration.  
            entities.Remove(boxEntity);
            entities.Add(boxEntity);


            Point p = Mouse.GetPosition(this);
            selectedBox = boxEntity.Name;


            resizeStruct st = new resizeStruct();
            st.resizePoint = p;
            st.curr_height = boxEntity.Height;
            st.curr_width = boxEntity.Width;
            // These minimums are stored but not read in the shown resize code, which uses
            // BE_MinHeight and BE_MinWidth.
            st.min_height = 30;
            st.min_width = 150;
            st.top = boxEntity.Top;
            st.left = boxEntity.Left;
            st.right = boxEntity.Left + boxEntity.Width;
            st.bottom = boxEntity.Top + boxEntity.Height;
            int margin = 6;
            // Same edge detection as the hover handler, so the cursor shown before the press
            // matches the action taken.
            if (Math.Abs(p.Y - st.top) < margin) st.resize_dir = resizing.N;
            if (Math.Abs(p.Y - st.bottom) < margin) st.resize_dir = resizing.S;
            if (Math.Abs(p.X - st.left) < margin) st.resize_dir = st.resize_dir == resizing.N ? resizing.NW : st.resize_dir == resizing.S ? resizing.SW : resizing.W;
            if (Math.Abs(p.X - st.right) < margin) st.resize_dir = st.resize_dir == resizing.N ? resizing.NE : st.resize_dir == resizing.S ? resizing.SE : resizing.E;

            // Graphical feedback user is in resize mode
            if (st.resize_dir != resizing.No) isResizing = st;
            // user in move best entity around mode
            else {
                isResizing = null;
                isDragging = true;
            }
                      
            if (st.resize_dir == resizing.N || st.resize_dir == resizing.S) this.Cursor = Cursors.SizeNS;
            else if (st.resize_dir == resizing.W || st.resize_dir == resizing.E) this.Cursor = Cursors.SizeWE;
            else if (st.resize_dir == resizing.NW || st.resize_dir == resizing.SE) this.Cursor = Cursors.SizeNWSE;
            else if (st.resize_dir == resizing.NE || st.resize_dir == resizing.SW) this.Cursor = Cursors.SizeNESW;
            else { 
                // Regular mouse down, indicate dragging of mouse, though only drag when in isDragging = true.
                relativeControlPosition = Mouse.GetPosition(border);
            }
            // Calls the BoxEntity handler, which hides/reveals fields
            boxEntity.MouseDoubleClick(DateTime.Now);
        }



        /// <summary>
        /// Handle event when mouse button is released. Is used to cease dragging operations for BE's.
        /// </summary>
        private void BorderMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            // selectedBox may already have been cleared by a move while the button was up.
            if (selectedBox == null) return;
            isDragging = false;
            this.Cursor = Cursors.Arrow;
            this.Cursor = Cursors.Arrow;



            BoxEntity boxEntity = borderDictionary[selectedBox];
            // Saves the final height for the current expanded or collapsed state, matching the
            // update made during resize.
            if (boxEntity.FieldsVisible) boxEntity.height_expanded = boxEntity.Height;
            else boxEntity.height_collapsed = boxEntity.Height;


            DrawEverything();
        }
        #endregion

        #region To create and draw a box entity

        /// <summary>
        /// Draws a boxEntity together with each of its fields.
        /// </summary>
        public void DrawBoxEntity(BoxEntity boxEntity)
        {
            try {
                

                /// Give each BoxEntity border a size according to the size of the boxEntity
                Border newborder = new Border()
                {
                    Width = boxEntity.Width,
                    Height = boxEntity.Height,
                    Background = boxBrush,
                    CornerRadius = new CornerRadius(0),
                    BorderBrush = boxBorderBrush,
                    BorderThickness = boxBorderThickness,
                    Tag = boxEntity
                };

                //Create a stack panel to go within each boxEntity border and position it.
                //This is the only element which the border element can directly parent
                StackPanel mainPanel = new StackPanel()
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    Margin = new Thickness(0),
                    Orientation = Orientation.Vertical
                };

                //Create a title panel, to hold the upper section of the BoxEntity
                StackPanel titlePanel = new StackPanel()
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0),
                    Orientation = Orientation.Horizontal
                };

                //Create The name display
                Label title = new Label()
                {
                    Content = boxEntity.Name.Replace("_","__"), // WPF has trouble rendereding _ unless it is doubled
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0) // Makes the text cling to the left border
                };

                //Create a StackPanel for the fields part
                StackPanel fieldPanel = new StackPanel()
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(0)
                };

                // Image used for collapsing/expanding the BE -- Show all the items in a table or not
                ImageSource imgSource =
                    (boxEntity.FieldsVisible) ?
                    Properties.Resources.treeview_collapse.GetImage() :
                    Properties.Resources.treeview_expand.GetImage();
                Image img = new Image()
                {
                    Stretch = Stretch.None,
                    Width = 16,
                    Height = 16,
                    Margin = new Thickness(2),
                    Source = imgSource,
                };
                img.MouseLeftButtonDown += new MouseButtonEventHandler(ExpandButtonClicked);
                img.MouseEnter += new MouseEventHandler(MouseEnterExpandButtonBoxEntity);
                img.MouseLeave += new MouseEventHandler(MouseExitExpandButtonBoxEntity);

                // When a BE is clicked on the dragging or resizing states are set/kickstarted
                newborder.MouseLeftButtonDown += new MouseButtonEventHandler(BorderMouseLeftButtonDown);
                newborder.MouseUp += new MouseButtonEventHandler(BorderMouseButtonUp);
                newborder.MouseMove += new MouseEventHandler(BorderMouseHoverMargin);
                newborder.MouseLeave += new MouseEventHandler(BorderMouseHoverExit);                


                // Add content to the box: opacity type and subpanels
                newborder.Opacity = .9;
                newborder.Child = mainPanel;
                
                titlePanel.Children.Add(img);
                titlePanel.Children.Add(title);
                mainPanel.Children.Add(titlePanel);
                mainPanel.Children.Add(fieldPanel);

                // Registered before the field labels, so a failure there leaves the name in the
                // dictionary without the border on the canvas.
                borderDictionary.Add(boxEntity.Name, boxEntity);

                if (boxEntity.fieldsVisible) {
                    //Create a label of the PK for this boxEntity, and put that in the fieldsPanel
                    Label key = new Label(){
                        Padding = new Thickness(0),
                        Margin = new Thickness(2),
                        Content = boxEntity.PrimaryKey.Replace("_","__")
                    };
                    fieldPanel.Children.Add(key);

                    foreach (string fieldName in boxEntity.Fields){
                        Label field = new Label() {
                            Padding = new Thickness(0),
                            Margin = new Thickness(2),
                            Content = fieldName.Replace("_", "__") // Have to do this, since WPF wants to render _ as ___ for some reason
                        };
                        fieldPanel.Children.Add(field);
                    }
                }
                Canvas.SetLeft(newborder, boxEntity.Left);
                Canvas.SetTop(newborder, boxEntity.Top);
                // Render it
                designerCanvas.Children.Add(newborder);
            } catch (Exception) {
                // Any failure hides this box on every later redraw instead of retrying, while its
                // connectors are still drawn.
                boxEntity.disabled = true;
                Debug.Print("Could not draw box corresponding to table: " + boxEntity.Name);
            }
            
        }
        #endregion

        #region X, Y

        /// <summary>
        /// Draws a curved connector line
        /// </summary>          
        private PathGeometry DrawLine(Canvas canvas, double X1, double Y1, double X2, double Y2, PointPosition fromPosition, PointPosition toPosition, Color color)
        {

            // Absolute value w.r.t. magnitude of difference.
            // Used with the control points for the Bazier curve to give some shape.  
            double ax = Math.Abs(X2 - X1), ay = Math.Abs(Y2 - Y1);
            // Control points reach out from each end along its side by the smaller of the x and y
            // gaps. For example, ends 100 apart horizontally and 30 vertically get 30-unit
            // handles, and when the ends align on one axis the curve becomes a straight line.
            double a = Math.Min(ax, ay);
            Point pf1 = default(Point), pf2 = default(Point);
            if (fromPosition == PointPosition.Left) pf1 = new Point(X1 - a, Y1);
            else if (fromPosition == PointPosition.Right) pf1 = new Point(X1 + a, Y1);
            else if (fromPosition == PointPosition.Top) pf1 = new Point(X1, Y1 - a);
            else if (fromPosition == PointPosition.Bottom) pf1 = new Point(X1, Y1 + a);


            if (toPosition == PointPosition.Left) pf2 = new Point(X2 - a, Y2);
            else if (toPosition == PointPosition.Right) pf2 = new Point(X2 + a, Y2);
            else if (toPosition == PointPosition.Top) pf2 = new Point(X2, Y2 - a);
            else if (toPosition == PointPosition.Bottom) pf2 = new Point(X2, Y2 + a);


            // Create bazier curve  P1(x1,y1), pf1, pf2, P2(x2,y2)
            /// Used the empirical way to decide control points, useing point right and left of points to connect
            /// as control points.
            /// Found the result to be nicer as opposed to using control points dependent on relative 
            /// placement among the four
            BezierSegment arrowBezier = new BezierSegment(pf1, pf2, new Point(X2, Y2), true);

            // Create the PathGeometry - the curve we created
            PathSegmentCollection segments = new PathSegmentCollection();
            segments.Add(arrowBezier);
            PathFigure figure = new PathFigure()
            {
                Segments = segments,
                StartPoint = new Point(X1, Y1),
            };

            PathFigureCollection collection = new PathFigureCollection();
            collection.Add(figure);
            PathGeometry pGeometry = new PathGeometry()
            {
                Figures = collection
            };

            Path linePath = new Path()
            {
                Data = pGeometry,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 2
            };

            canvas.Children.Add(linePath);
            return pGeometry;
        }

        private void DrawClosestConnectionWithConnectionPoints(Relation relation)
        {
            double min = Double.MaxValue;
            // Pairs closer than 15 are skipped, so touching boxes do not get a zero-length
            // connector. If every pair is within 15, the first points are used.
            double threshold = 15;
            BoxEntity sourceEntity = relation.Source;
            BoxEntity sinkEntity = relation.Sink;
            BoxEntityPoint sourcePoint = sourceEntity.ConnectionPoints[0];
            BoxEntityPoint sinkPoint = sinkEntity.ConnectionPoints[0];
            // Finds the points on the two boxes that are closest to each other.
            foreach (BoxEntityPoint bep in sourceEntity.ConnectionPoints)
            {
                Point p1 = bep.Point;
                foreach (BoxEntityPoint bep2 in sinkEntity.ConnectionPoints)
                {
                    Point p2 = bep2.Point;
                    double diff = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2));
                    if (diff < min && diff > threshold)
                    {
                        min = diff;
                        sourcePoint = bep;
                        sinkPoint = bep2;
                    }
                }
            }

            Point sourcePosition = sourcePoint.Point;
            Point sinkPosition = sinkPoint.Point;




            double X2 = sinkPosition.X;
            double Y2 = sinkPosition.Y;

            double X1 = sourcePosition.X;
            double Y1 = sourcePosition.Y;

            // Guesstimates to get good relative lengths between arrow link and end points.
            int offset = circleSize / 2;
            // The line end is pulled off the box edge by 10 under a crow's foot and by the circle
            // radius under a dot, so the marker sits between the line and the box.
            if (relation.RelationType == CardinalityType.manyone || relation.RelationType == CardinalityType.manymany) offset = 10; else offset = circleSize / 2;
            if (sourcePoint.PointPosition == PointPosition.Left) X1 -= offset;
            if (sourcePoint.PointPosition == PointPosition.Top) Y1 -= offset;
            if (sourcePoint.PointPosition == PointPosition.Right) X1 += offset;
            if (sourcePoint.PointPosition == PointPosition.Bottom) Y1 += offset;

            if (relation.RelationType == CardinalityType.onemany || relation.RelationType == CardinalityType.manymany) offset = 10; else offset = circleSize / 2;
            if (sinkPoint.PointPosition == PointPosition.Left) X2 -= offset;
            if (sinkPoint.PointPosition == PointPosition.Top) Y2 -= offset;
            if (sinkPoint.PointPosition == PointPosition.Right) X2 += offset;
            if (sinkPoint.PointPosition == PointPosition.Bottom) Y2 += offset;

            // Sink and Source are compared by reference, so a rebuilt relation with the same boxes
            // is still highlighted.
            if (selectedRelation != null && selectedRelation.Sink == relation.Sink && selectedRelation.Source == relation.Source)
                DrawLine(designerCanvas, X1, Y1, X2, Y2, sourcePoint.PointPosition, sinkPoint.PointPosition, connectorColor_selected);
            else
                DrawLine(designerCanvas, X1, Y1, X2, Y2, sourcePoint.PointPosition, sinkPoint.PointPosition, connectorColor);
            // The markers are placed on the same closest pair before those points are removed
            // below. DrawConnectionPoints finds the same pair again and removes it, so each
            // relation uses up one point per box.
            DrawConnectionPoints(relation);
            sourceEntity.ConnectionPoints.Remove(sourcePoint);
            sinkEntity.ConnectionPoints.Remove(sinkPoint);

        }


        /// <summary>
        /// Draws the connection points for displaying direction and restrictions.
        /// </summary>
        /// <param name="relation"></param>
        private void DrawConnectionPoints(Relation relation)
        {
            // With the line's distance threshold this picks the pair the line was drawn to.
            double min = Double.MaxValue;
            BoxEntity sourceEntity = relation.Source;
            BoxEntity sinkEntity = relation.Sink;
            BoxEntityPoint sourcePoint = sourceEntity.ConnectionPoints[0];
            BoxEntityPoint sinkPoint = sinkEntity.ConnectionPoints[0];

            foreach (BoxEntityPoint bep in sourceEntity.ConnectionPoints)
            {
                Point p1 = bep.Point;

                foreach (BoxEntityPoint bep2 in sinkEntity.ConnectionPoints)
                {
                    Point p2 = bep2.Point;
                    double diff = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2));
                    if (diff < min && diff > 15)
                    {
                        min = diff;
                        sourcePoint = bep;
                        sinkPoint = bep2;
                    }
                    
                }
            }
            bool many = false;
            if (relation.RelationType == CardinalityType.manymany || relation.RelationType == CardinalityType.manyone) many = true;
            DrawPoint(sourcePoint, many);
            if (relation.RelationType == CardinalityType.onemany || relation.RelationType == CardinalityType.manymany) many = true; else many = false;
            DrawPoint(sinkPoint, many);
            sourceEntity.ConnectionPoints.Remove(sourcePoint);
            sinkEntity.ConnectionPoints.Remove(sinkPoint);
        }

        /// <summary>
        /// Direction and value of relationship are indicated by drawing either on crows' foot or circle in connection line on either end of relation.
        /// </summary>
        private void DrawPoint(BoxEntityPoint sourceEntityPoint, bool many)
        {
            Point p = sourceEntityPoint.Point;
            int rotation = 0;
            int deltaX = 0, deltaY = 0;

            // Adjustment for small distance between point of connection and box entity edge 
            if (sourceEntityPoint.PointPosition == PointPosition.Top)
            {
                rotation = 0;
                // Moves the marker 10 units outward from the edge. The rotation turns the
                // downward-drawn crow's foot to face its side.
                deltaY = -10;
            }
            else if (sourceEntityPoint.PointPosition == PointPosition.Right)
            {
                rotation = 90;
                deltaX = 10;
            }
            else if (sourceEntityPoint.PointPosition == PointPosition.Bottom)
            {
                rotation = 180;
                deltaY = 10;
            }
            else if (sourceEntityPoint.PointPosition == PointPosition.Left)
            {
                rotation = 270;
                deltaX = -10;
            }

            // If the connection between entities is many
            if (many)
            {
                // Top line
                Line myLine = new Line();
                myLine.X1 = p.X;
                myLine.Y1 = p.Y;
                myLine.X2 = p.X;
                // The foot is drawn pointing down from p, 10 units long and spreading 5 each way.
                // The transforms rotate it about p and then shift it.
                myLine.Y2 = p.Y + 10;
                myLine.Stroke = connectorBrush;
                myLine.StrokeThickness = connectorThickness;
                // Left line
                Line myLineLeft = new Line();
                myLineLeft.X1 = p.X;
                myLineLeft.Y1 = p.Y;
                myLineLeft.X2 = p.X - 5;
                myLineLeft.Y2 = p.Y + 10;
                myLineLeft.Stroke = connectorBrush;
                myLineLeft.StrokeThickness = connectorThickness;
                // Right line
                Line myLineRight = new Line();
                myLineRight.X1 = p.X;
                myLineRight.Y1 = p.Y;
                myLineRight.X2 = p.X + 5;
                myLineRight.Y2 = p.Y + 10;
                myLineRight.Stroke = connectorBrush;
                myLineRight.Stroke = connectorBrush;
                myLineRight.StrokeThickness = connectorThickness;

                // Rotation and translationn into position 
                TranslateTransform transform = new TranslateTransform(deltaX, deltaY);
                RotateTransform rotate = new RotateTransform(rotation, myLineLeft.X1, myLineLeft.Y1);

                TransformGroup relationPointTransformations = new TransformGroup();

                // Rotation is applied before translation, so the shift is along the unrotated axes
                // and moves the marker out from the given side.
                relationPointTransformations.Children.Add(rotate);
                relationPointTransformations.Children.Add(transform);

                myLineLeft.RenderTransform = myLine.RenderTransform = myLineRight.RenderTransform = relationPointTransformations;

                // Add the lines
                designerCanvas.Children.Add(myLine);
                designerCanvas.Children.Add(myLineLeft);
                designerCanvas.Children.Add(myLineRight);
            }
            // If connection end is to be displayed 
            else if (!many)
            {
                Ellipse ellipse = new Ellipse();
                ellipse.StrokeThickness = connectorThickness;
                ellipse.Stroke = connectorBrush;
                ellipse.Fill = connectorBrush;
                ellipse.HorizontalAlignment = HorizontalAlignment.Center;
                ellipse.VerticalAlignment = VerticalAlignment.Center;
                ellipse.Width = circleSize;
                ellipse.Height = circleSize;


                // Centres the dot half of delta away from the edge, then pulls it back by the
                // radius toward the box. For example, on Top this is p.Y − 5 + 4, so the dot sits
                // 1 unit above the point.
                this.positionEllipse(ellipse, ellipse.Width, ellipse.Height, p.X + deltaX / 2 + (deltaX < 0 ? circleSize / 2 : deltaX > 0 ? -circleSize / 2 : 0),
                    p.Y + deltaY / 2 + (deltaY < 0 ? circleSize / 2 : deltaY > 0 ? -circleSize / 2 : 0));

                // Add connection end
                designerCanvas.Children.Add(ellipse);
            }
        }

        //Used to center each ellipse over a given position
        private void positionEllipse(Ellipse ellipse, double width, double height, double desiredCenterX, double desiredCenterY)
        {
            double left = desiredCenterX - width / 2.0;
            double top = desiredCenterY - height / 2.0;

            // Position is set through Margin, not Canvas.Left/Top, so the offset holds only
            // because the canvas lays the ellipse out from its origin.
            ellipse.Margin = new Thickness(left, top, 0, 0);
        }
        #endregion
    }
}
