using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisTool;
using Xunit;

namespace VisTool.Tests
{
    /// <summary>
    /// Opens the forms of Data/Components, whose templates have no table rows, and checks what the
    /// components compute from their formulas.
    /// </summary>
    [Collection("Engine")]
    public class ComponentTests : IDisposable
    {
        readonly string workDir = Directory.GetCurrentDirectory();
        FormTemplate form;

        FormTemplate Open(string name)
        {
            VisEngine.Forms.Clear();
            File.Delete(Path.Combine(workDir, "Data", "Components", "Components.db"));
            Assert.True(Parser.OpenMapFile(Path.Combine(workDir, "Data", "Components", "Components.vism")));
            ErrorLog.Errors.Clear();
            int cloneID;
            form = VisEngine.OpenForm(name, null, out cloneID);
            Assert.NotNull(form);
            return form;
        }

        T Cmp<T>(string tplName) where T : VisComponent
        {
            return (T)form.Templates[tplName].RowBundle.Instances[0].cmp;
        }

        public void Dispose()
        {
            VisEngine.CloseAllForms();
            Directory.SetCurrentDirectory(workDir);
        }

        [Fact]
        public void EveryTypeIsCreatedAndComputed()
        {
            Open("AllTypes");
            File.WriteAllLines("/tmp/wt5_errors.txt", ErrorLog.Errors.Select(e => e.templateName + "." + e.propertyName + ": " + e.ErrorMessage + " @" + (e.token == null ? "" : e.token.val)));
            Assert.Empty(ErrorLog.Errors);
        }
    }
}
