/*
 * Checks that the engine's static catalogue, read through VisEngine's name dictionaries, knows
 * each component type and the system methods and fields by name, without opening any map.
 */
using System;
using System.IO;
using VisTool;
using Xunit;

namespace VisTool.Tests
{
    public class CatalogueTests
    {
        [Fact]
        public void CatalogueHoldsEveryComponentTypeAndTheSystemItems()
        {
            foreach (string name in new[] { "Label", "Textbox", "Box", "Checkbox", "cButton", "cLabel", "Icon", "Glyph", "Polygon",
                "GraphPoint", "Tree", "TreeNode", "HTimeScale", "PanelGrid", "PanelCell", "HBorder", "VBorder", "VisForm", "Canvas" })
                Assert.True(VisEngine.ComponentByName.ContainsKey(name), name);
            // Beyond the type names, it samples one property and one event to show that the
            // catalogue also holds members for each type.
            Assert.True(VisEngine.ComponentByName["Canvas"].PropertyByName.ContainsKey("Canvas"));
            Assert.True(VisEngine.ComponentByName["VisForm"].EventByName.ContainsKey("FormClosing"));
            Assert.True(VisEngine.SystemMethodByName.ContainsKey("OpenForm"));
            Assert.True(VisEngine.SystemFieldByName.ContainsKey("Handled"));
        }
    }
}
