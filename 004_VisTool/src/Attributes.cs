using System;
namespace VisTool
{
    //Attribute for Formula Vocabulary
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Method | AttributeTargets.Delegate)]
    public class VisPropAtt : Attribute
    {
        #region Structure of attribute
        /// <summary>
        /// Marks a component member as part of the formula vocabulary; PropType says whether it is
        /// used as a value, a call or an event handler.
        /// </summary>
        public enum PropertyType { Property, Method, Eventhandler };
        public PropertyType PropType;
        public string ShortHelp = "There is no tooltip for this property";    //For context sensitive help on this property
        public string LongHelp = null;        //For Tooltip on formula property
        /// <summary>
        /// Only meaningful when PropType is Method.
        /// </summary>
        public string[] Parameters;            //Names of parameters for functions only. 
        public string DefaultFormula = null;
        /// <summary>
        /// When true, formulas may read the member but not assign to it.
        /// </summary>
        public bool ReadOnly = false;        //Indicates that assignment is not allowed
        public bool Exposed = true;            //Visible on editing
        public bool InPopup = true;            //Included in popup for formula editing
        public bool ShowInitially = false;    //Make it visible on opening property list
        public string PropertyCategory = "Special";    //Group to which it belongs to.
        public int Position = 100;            //Position within group
        public VisPropAtt(PropertyType propType, string defaultFormula)
        {
            PropType = propType;
            DefaultFormula = defaultFormula;
        }
        #endregion
    }

    /// <summary>
    /// Class-level metadata for component types: help texts and where, or whether, the type appears
    /// in the toolbox.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class VisClassAtt : Attribute
    {
        //Attributes to indicate higher level structures
        public bool AutoInstances = true;
        public string ShortHelp = "There is no explanation for this class";   //Tooltip
        public string LongHelp = null;        //Expanded help
        //Attribute to indicate toolbox category to which this type of component belongs
        public string ToolboxCategory = "Control";
        public string Icon = "";
        //Attribute to indicate whether the component appears in the toolbox
        public bool ShowInToolbox = true;
    }

    //Attribute for Formula Vocabulary
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Method | AttributeTargets.Delegate)]
    public class VisSystemAtt : Attribute
    {
        #region Structure of attribute
        /// <summary>
        /// Kind of engine-internal item; see the list below for which fields each kind uses.
        /// </summary>
        public enum ItemType { SystemMethod, Statement, Field, UvisEnum };
        //SystemMethod: uvisInternal methods that return object result; need Parameters, LongHelp, ShortHelp, Position, Exposed
        //Statemtnt: Actions to be executed as statements; need Parameters, LongHelp, ShortHelp, Position, Exposed
        //Field: general fields; need LongHelp, ShortHelp, Exposed, Position
        //UvisEnum: Enum types of uvis internals; need LongHelp, ShortHelp, Exposed, Position
        public ItemType itemType;        //Kind of method (static)
        public bool Exposed = true;        //Exposed in formula editing
        /// <summary>
        /// Marks the item as an SQL operation.
        /// </summary>
        public bool SQL = false;        //An SQL operation
        public int Position = 0;               //Position in list
        public string LongHelp = "There is no explanation for this item";        //For help on this attributes
        public string ShortHelp = "There is no tooltip for this item";       //For tooltip on formula and help list
        public string[] Parameters;            //Names of parameters for functions only. 
        public VisSystemAtt(ItemType type)
        {
            itemType = type;
        }
        #endregion
    }
}
