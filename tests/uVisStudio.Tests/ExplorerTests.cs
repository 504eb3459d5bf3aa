/*
 * Checks that the explorer's FileViewItem keeps its template list and its tree nodes in step: each
 * added template gets a node showing its name, removing a template drops both its entry and its
 * node, and RemoveTemplates empties both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using uVisStudio.VisExplorer;
using VisTool;
using Xunit;

namespace uVisStudio.Tests
{
    /// <summary>
    /// The explorer's file node of the demo's open Patient_List form. VisExplorer itself is a WPF
    /// control that Mono cannot load, so its ManageTemplates is not reached here.
    /// </summary>
    [Collection("Engine")]
    public class ExplorerTests : IDisposable
    {
        /// <summary>
        /// Closes the form opened by the test, so later tests in the Engine collection do not find
        /// it open.
        /// </summary>
        public void Dispose() { VisEngine.CloseAllForms(); }

        [Fact]
        public void AFileNodeKeepsOneTemplateNodePerTemplateOfTheForm()
        {
            VisEngine.Forms.Clear();
            Assert.True(Parser.OpenMapFile(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ExplorerTests).Assembly.Location), "../../VisToolDemo/EHR_05/EHR.vism"))));
            int cloneID;
            FormTemplate frm = VisEngine.OpenForm("Patient_List", null, out cloneID);
            FileViewItem item = new FileViewItem();
            foreach (Template template in frm.Templates.Values)
                item.AddTemplate(template);
            Template removed = frm.Templates["txtPatient"];
            item.RemoveTemplate(removed);
            // The expected list keeps the order in which the templates were added, so the item
            // must keep both its templates and its nodes in that order.
            List<Template> left = frm.Templates.Values.Where(t => t != removed).ToList();
            Assert.NotEmpty(left);
            Assert.Equal(left, item.Templates);
            Assert.Equal(left, item.Nodes.Cast<TemplateViewItem>().Select(n => n.Template));
            Assert.Equal(left.Select(t => t.Name), item.Nodes.Cast<TemplateViewItem>().Select(n => n.Text));
            item.RemoveTemplates();
            Assert.Empty(item.Templates);
            Assert.Equal(0, item.Nodes.Count);
        }
    }
}
