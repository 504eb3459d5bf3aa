/*
 * Pairs an error with the template and property it belongs to. When the error's Index falls inside
 * the template's row bundle instances, it also resolves the component of that row.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using VisTool;

namespace uVisStudio.VisErrors
{
    public class TemplateErrorEventArgs: EventArgs
    {
        public readonly Error Error;
        public readonly Template Template;
        public readonly TplProperty Property;
        public readonly VisComponent cmp;
        public TemplateErrorEventArgs(Error error, Template template, TplProperty property)
        {
            Error = error;
            Template = template;
            Property = property;
            var instances = template.RowBundle.Instances;
            // cmp stays null for a negative Index or one past the end, for example Index 3 when
            // there are 3 instances.
            if (error.Index>=0 && error.Index < template.RowBundle.Instances.Count)
            {
                cmp = instances[error.Index].cmp;
            }
        }
    }
}
