/*
 * Builds catalogues of scriptable members by reflection over the executing assembly and stores
 * them in the VisEngine dictionaries. ReflectDLLs walks every type. It hands VisComponent
 * subclasses to CreateComponentInfo and registers the attributed methods and fields of SystemItems
 * itself. CreateComponentInfo catalogues a base type before its subclass and seeds the subclass
 * with the base's entries, so indexes stay stable down the hierarchy. The PropInfo subclasses pair
 * each member's reflection handle with its attribute. Suggestion constructors register themselves
 * into VisIntelliSense.possibleNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Diagnostics;


namespace VisTool {
    /// <summary>
    /// One catalogue per component type, stored in VisEngine.ComponentByName under the type's short
    /// Name. All four dictionaries ignore case, so members differing only in case share one key.
    /// </summary>
    public class ComponentInfo {
        public Type Type;
        public VisClassAtt ClassAttribute;

        // properties, functions and events are in following dictionaries
        public Dictionary<string, PropInfo> PropertyByName = new Dictionary<string, PropInfo>(50, StringComparer.OrdinalIgnoreCase);       // value props + funct + event
        /// <summary>
        /// Holds only value properties; its Count supplies the next propIndex for a newly found
        /// value property.
        /// </summary>
        public Dictionary<string, ValueInfo> ValuePropertyByName = new Dictionary<string, ValueInfo>(30, StringComparer.OrdinalIgnoreCase);    // one element per prop
        public Dictionary<string, FunctInfo> FunctionByName = new Dictionary<string, FunctInfo>(10, StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, EvtInfo> EventByName = new Dictionary<string, EvtInfo>(30, StringComparer.OrdinalIgnoreCase);

        //register components in VisEngine.ComponentByName using reflection
        public ComponentInfo(Type type, VisClassAtt classAtt) {
            this.Type = type;
            ClassAttribute = classAtt;
        }
        /// <summary>
        /// Scans only the executing assembly. The VisEngine component, system method and system
        /// field dictionaries are filled here.
        /// </summary>
        public static void ReflectDLLs() {
            Stopwatch stopwatch = new Stopwatch();
            int memberCount = 0;
            stopwatch.Start();
                
            Assembly targetAssembly = Assembly.GetExecutingAssembly();

            // Each type has its own try block, so an exception drops only that type and the loop
            // goes on with the next.
            foreach(Type t in targetAssembly.GetTypes()) {
                try {
                    // IsSubclassOf excludes VisComponent itself; it is catalogued through the
                    // base-type recursion of the first subclass handled.
                    if (t.IsSubclassOf(typeof(VisComponent))) {
                        CreateComponentInfo(t, ref memberCount);
                    }
                    else if (t == typeof(SystemItems)) {

                        // create dictionary of all VIS system methods
                        foreach(MethodInfo methInfo in t.GetMethods()) {
                            object[] attrs = methInfo.GetCustomAttributes(typeof(VisSystemAtt), true);
                            if(attrs.Length != 0) {
                                SystemMethodInfo info = new SystemMethodInfo(methInfo, (VisSystemAtt)attrs[0]);
                                // GetMethods returns every overload separately, so for overloaded
                                // names only the first overload is registered and the rest are
                                // just reported.
                                if(VisEngine.SystemMethodByName.ContainsKey(methInfo.Name)) {
                                    System.Diagnostics.Debug.Print("System method " + methInfo.Name + " exists twice");
                                }
                                else
                                    VisEngine.SystemMethodByName.Add(methInfo.Name, info);
                            }
                            else { 
                            }
                        }
                        // create dictionary of all VIS System fields
                        foreach(FieldInfo fieldInfo in t.GetFields()) {
                            object[] attrs = fieldInfo.GetCustomAttributes(typeof(VisSystemAtt), true);
                            if(attrs.Length != 0) {
                                SystemFieldInfo info = new SystemFieldInfo(fieldInfo, (VisSystemAtt)attrs[0]);
                                // Unlike methods, fields are added without a duplicate check, so a
                                // repeated name throws and is handled by the catch below.
                                VisEngine.SystemFieldByName.Add(fieldInfo.Name, info);
                            }
                            else { 
                            }
                        }
                    }
                }
                catch(Exception ex) { // might happen in last version due to errors in VisSystem.components
                    // The user is told which type failed and pointed to the trace log file; the
                    // remaining types are still processed.
                    MessageBox.Show("Cannot handle " + t.Name + ": "+ ex.Message + "\nSome component types and System functions may not be available.\nSave file " + ErrorLog.traceLog.Name + " for documentation");
                    Debug.Print("Cannot handle " + t.Name + ": " + ex.Message + "\nSome component types and System functions may not be available.");
                }
            }
            stopwatch.Stop();
            Debug.Print("ReflectDLLs: " + stopwatch.ElapsedMilliseconds+ " ms. Items: "+memberCount);
        }
        /// <summary>
        /// Memoized through ComponentByName: a type already catalogued is returned at once. The ref
        /// counter is shared across the recursion so the timing message totals all levels.
        /// </summary>
        static ComponentInfo CreateComponentInfo(Type type, ref int memberCount) {
            ComponentInfo compInfo;
            if(VisEngine.ComponentByName.TryGetValue(type.Name, out compInfo))
                return compInfo; //already handled
            VisClassAtt classAtt = (VisClassAtt)Attribute.GetCustomAttribute(type, typeof(VisClassAtt));
            compInfo = new ComponentInfo(type, classAtt);
            // Example: for C : B : VisComponent, handling C first creates B, which first creates
            // VisComponent. Each level then copies the finished entries of its parent. The copies
            // share the parent's PropInfo objects rather than cloning them.
            if(type != typeof(VisComponent)) {
                Type baseType = type.BaseType;
                if(!VisEngine.ComponentByName.TryGetValue(baseType.Name, out ComponentInfo baseInfo))
                    baseInfo = CreateComponentInfo(baseType, ref memberCount);
                foreach(KeyValuePair<string, PropInfo> item in baseInfo.PropertyByName)
                    compInfo.PropertyByName.Add(item.Key, item.Value);
                foreach(KeyValuePair<string, ValueInfo> item in baseInfo.ValuePropertyByName)
                    compInfo.ValuePropertyByName.Add(item.Key, item.Value);
                foreach(KeyValuePair<string, EvtInfo> item in baseInfo.EventByName)
                    compInfo.EventByName.Add(item.Key, item.Value);
                foreach(KeyValuePair<string, FunctInfo> item in baseInfo.FunctionByName)
                    compInfo.FunctionByName.Add(item.Key, item.Value);
            }
            // Public instance properties include inherited ones. Those were already copied from
            // the base, so the branch below replaces them instead of adding.
            List<PropertyInfo> properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public).ToList();
            foreach(PropertyInfo propInfo in properties) {
                object[] attrs = propInfo.GetCustomAttributes(typeof(VisPropAtt), true);
                if(attrs.Length == 0) {
                    continue;
                }
                VisPropAtt propAtt = (VisPropAtt)attrs[0];
                // Properties whose attribute is not Exposed get no entry, no index and no ID
                // assignment.
                if(!propAtt.Exposed) {
                    continue;
                }
                // Count is the index a new name would get; it is overwritten below when the name
                // already exists.
                ValueInfo info = new ValueInfo(propInfo, propAtt, compInfo.ValuePropertyByName.Count);
                if(compInfo.ValuePropertyByName.TryGetValue(propInfo.Name, out ValueInfo formerInfo)) {
                    // A redeclared or inherited property keeps the base's index. Example: the base
                    // has value properties at 0, 1 and 2, and the derived type reflects two
                    // properties. A re-seen base property keeps its old index, and a new one gets
                    // 3.
                    info.propIndex = formerInfo.propIndex;
                    compInfo.ValuePropertyByName[propInfo.Name] = info;         // replace
                    compInfo.PropertyByName[propInfo.Name] = info;         // replace
                }
                else {
                    compInfo.PropertyByName.Add(propInfo.Name, info);      // first occurrence
                    compInfo.ValuePropertyByName.Add(propInfo.Name, info); // first occurrence
                }
                // Set ID properties
                FieldInfo idField = type.GetField(propInfo.Name + "ID", BindingFlags.Static | BindingFlags.Public);
                if(idField != null) {// set <propName>ID equal to propIndex
                    // For a static field the object argument of SetValue is ignored.
                    idField.SetValue(type, info.propIndex);
                }
                // memberCount counts catalogued members of all types and is only used in the timing
                // message.
                memberCount++;
            }

            // Functions
            List<MethodInfo> methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public).ToList();
            // Attributed methods are split by PropType: event handlers go to EventByName and all
            // others to FunctionByName. Each kind is numbered from its own Count, separately from
            // value properties.
            foreach(MethodInfo method in methods) {
                object[] attrs = method.GetCustomAttributes(typeof(VisPropAtt), true);
                if(attrs.Length == 0) {
                    continue;
                }
                VisPropAtt propAtt = (VisPropAtt)attrs[0];
                if(propAtt.PropType == VisPropAtt.PropertyType.Eventhandler) {
                    // Inherited methods were copied from the base already, so the ContainsKey
                    // check skips them and keeps the base's index.
                    if(!compInfo.EventByName.ContainsKey(method.Name)) {
                        EvtInfo info = new EvtInfo(method, propAtt, compInfo.EventByName.Count);
                        compInfo.PropertyByName.Add(method.Name, info);
                        compInfo.EventByName.Add(method.Name, info);
                    }
                }
                else {
                    if(!compInfo.FunctionByName.ContainsKey(method.Name)) {
                        FunctInfo info = new FunctInfo(method, propAtt, compInfo.FunctionByName.Count);
                        compInfo.PropertyByName.Add(info.Name, info);
                        compInfo.FunctionByName.Add(info.Name, info);
                    }
                }
                // Counted even when the method was skipped as already present.
                memberCount++;
            }
            // Registration happens only after all members are added. When an exception interrupts
            // the build, the type stays unregistered, and a later request rebuilds it.
            VisEngine.ComponentByName.Add(type.Name, compInfo);
            return compInfo;
        }
    }

    // PropInfo objects ALL properties, functions and events
    public class PropInfo {
        public string Name;
        public VisPropAtt VisAttribute;
        public int propIndex;
        public PropInfo() { //only fields initialized in derived classes
        }
    }
    // ValueInfo for each valueProperty
    public class ValueInfo : PropInfo {
        public Type Type;
        /// <summary>
        /// The PropertyInfo allows both reading and writing the property, despite the field name.
        /// </summary>
        public PropertyInfo PropertySetter;

        // default constructor: fill property info
        public ValueInfo(PropertyInfo propertyInfo, VisPropAtt attr, int propIndex) {
            this.Name = propertyInfo.Name;
            this.PropertySetter = propertyInfo;
            this.Type = propertyInfo.PropertyType;
            this.VisAttribute = attr;
            this.propIndex = propIndex;
        }
    }
    // for each function
    public class FunctInfo : PropInfo {
        /// <summary>
        /// Cached once here so callers need not query reflection each time.
        /// </summary>
        public ParameterInfo[] Parameters;
        public MethodInfo PropertySetter;
        public FunctInfo(MethodInfo methodInfo, VisPropAtt attr, int propIndex) {
            this.Name = methodInfo.Name;
            PropertySetter = methodInfo;
            Parameters = methodInfo.GetParameters();
            this.VisAttribute = attr;
            this.propIndex = propIndex;
        }
    }
    // for each event
    public class EvtInfo : PropInfo {
        public MethodInfo PropertySetter;
        public EvtInfo(MethodInfo eventInfo, VisPropAtt attr, int propIndex) {
            this.Name = eventInfo.Name;
            PropertySetter = eventInfo;
            this.VisAttribute = attr;
            this.propIndex = propIndex;
        }
    }
    // for each System function
    public class SystemMethodInfo : PropInfo {
        /// <summary>
        /// Built only from SystemItems methods carrying VisSystemAtt; stored in
        /// VisEngine.SystemMethodByName.
        /// </summary>
        public VisSystemAtt attr;
        public ParameterInfo[] Parameters;
        public MethodInfo PropertySetter;
        public SystemMethodInfo(MethodInfo methodInfo, VisSystemAtt attr) {
            this.Name = methodInfo.Name;
            PropertySetter = methodInfo;
            Parameters = methodInfo.GetParameters();
            this.attr = attr;
        }
    }
    // for each System field
    public class SystemFieldInfo : PropInfo {
        /// <summary>
        /// Built only from SystemItems fields carrying VisSystemAtt; stored in
        /// VisEngine.SystemFieldByName.
        /// </summary>
        public VisSystemAtt attr;
        public FieldInfo PropertySetter;
        public SystemFieldInfo(FieldInfo fieldInfo, VisSystemAtt attr) {
            this.Name = fieldInfo.Name;
            PropertySetter = fieldInfo;
            this.attr = attr;
        }
    }

    /// <summary>
    /// Carries a form together with its FormTemplate to design mode event handlers.
    /// </summary>
    public class DesignModeEventArgs : EventArgs {
        public Form form;
        public FormTemplate formTempl;
        public DesignModeEventArgs(Form form, FormTemplate frmTemp) {
            this.form = form;
            this.formTempl = frmTemp;
        }
    }
    /// <summary>
    /// Each constructed Suggestion adds itself to VisIntelliSense.possibleNames, a shared index
    /// keyed by the lowercased name.
    /// </summary>
    public class Suggestion {
        public string name; // name of function, variable or keyword
        public string prefix;
        public string tblPrefix;
        public string dotOperator;
        public string category; // eg ModuleLevel,Constants,Operators,Functions,ComponentNames,ComponentProperties,ComponentFunctions
        public int position; // position within category
        public string[] functionParameters; // parameters of a function 
        public string iconName;
        public string longExplanation;
        public string shortExplanation;

        public Suggestion(string name, string prefix, string tblPrefix, string dotOperator, string category, string longExplanation, string shortExplanation, int position, string iconName, string[] functionParameters) {
            // A null name is registered under "?" rather than failing in ToLower.
            if(name == null)
                name = "?";
            if(VisIntelliSense.possibleNames.TryGetValue(name.ToLower(), out List<Suggestion> suggList)) {
                // When an entry with the same prefix, tblPrefix and dotOperator exists, the
                // constructor returns early. The new object is then not listed and all its fields
                // stay null or zero.
                if(suggList.Find(s => s.prefix == prefix && s.tblPrefix == tblPrefix && s.dotOperator == dotOperator) != null)
                    return; // a member with similar prefix and tblPrefix exists
            }
            else {
                // The first suggestion for a name creates that name's list.
                suggList = new List<Suggestion>(5);
                VisIntelliSense.possibleNames.Add(name.ToLower(), suggList);
            }
            this.name = name;
            this.prefix = prefix;
            this.tblPrefix = tblPrefix;
            this.dotOperator = dotOperator;
            this.category = category;
            this.position = position;
            this.longExplanation = longExplanation;
            this.shortExplanation = shortExplanation;
            this.iconName = iconName;
            this.functionParameters = functionParameters;
            // Added only after all fields are set, so listed entries are always fully initialized.
            suggList.Add(this);
        }
    }
}
