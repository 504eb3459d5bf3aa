using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using VisTool;
using Xunit;

namespace VisTool.Tests
{
    /// <summary>
    /// The database stand-in (stubs/OleDb.cs) as the engine uses it, and the demo application.
    /// </summary>
    public class DataTests : IDisposable
    {
        // Full paths: opening a map moves the working folder to the map's folder.
        static readonly string Output = Path.GetDirectoryName(typeof(DataTests).Assembly.Location) + "/";
        static readonly string Demo = Path.GetFullPath(Output + "../../VisToolDemo/EHR_05") + "/";

        string folder;

        /// <summary>A fresh copy of Data/Clinic in a temporary folder: its database is made from Clinic.sql.</summary>
        string ClinicCopy()
        {
            folder = Path.Combine(Path.GetTempPath(), "vistool-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            foreach (string file in Directory.GetFiles(Output + "Data/Clinic"))
                File.Copy(file, folder + Path.GetFileName(file));
            return folder;
        }

        /// <summary>Closes the forms, and goes back to the output folder, which opening a map left.</summary>
        public void Dispose()
        {
            VisEngine.CloseAllForms();
            Directory.SetCurrentDirectory(Output);
            if (folder != null) Directory.Delete(folder, true);
        }

        static List<object[]> Query(string db, string sql)
        {
            using (SqliteConnection c = new SqliteConnection("Data Source=" + db))
            {
                c.Open();
                using (SqliteDataReader r = new SqliteCommand(sql, c).ExecuteReader())
                {
                    List<object[]> rows = new List<object[]>();
                    while (r.Read()) { object[] row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
                    return rows;
                }
            }
        }

        static List<Textbox> Open(string form, string template)
        {
            int clone;
            FormTemplate f = VisEngine.OpenForm(form, null, out clone);
            Assert.NotNull(f);
            return f.Templates[template].RowBundle.Instances.Select(i => (Textbox)i.cmp).ToList();
        }

        /// <summary>The errors logged for the named maps and forms (ErrorLog is read only after the engine has started).</summary>
        static IEnumerable<Error> ErrorsOf(params string[] names)
        {
            return ErrorLog.Errors.Where(e => names.Contains(e.formName));
        }

        [Fact]
        public void DemoPatientListShowsOnePatientARowWithItsWard()
        {
            // Forward slashes, as the console passes them.
            Assert.True(Parser.OpenMapFile(Demo + "EHR.vism"));
            List<Textbox> rows = Open("Patient_List", "txtPatient");
            List<object[]> db = Query(Demo + "EHR.db",
                "SELECT P.Name || ' - ' || W.WardName FROM Patient P LEFT JOIN Ward W ON P.WardID = W.WardID ORDER BY P.Name");
            Assert.Equal(db.Select(r => (string)r[0]), rows.Select(t => t.Text));
            Assert.Equal(db.Select((r, i) => 10 + i * 24), rows.Select(t => t.Top));
            Assert.All(rows, t => Assert.Equal(10, t.Left));
            Assert.Empty(ErrorsOf("EHR", "Patient_List"));
        }

        [Fact]
        public void SchemaGivesTablesColumnTypesAndKeys()
        {
            Assert.True(Parser.OpenMapFile(ClinicCopy() + "Clinic.vism"));
            DataMap map = VisEngine.DataMaps[0];
            Assert.Equal(new[] { "Patient", "Ward" }, map.getTableNames().OrderBy(n => n));
            Table patient = map.getTable("Patient");
            Assert.Equal(new[] { "PatientID", "Name", "Born", "Weight", "WardID", "Phone" }, patient.getColumns());
            Assert.Equal(new[] { "Integer", "String", "Date", "Double" },
                new[] { "PatientID", "Name", "Born", "Weight" }.Select(c => patient.Columns[c].ReadableType));
            Assert.Equal(new[] { "PatientID" }, patient.Keys.Keys);
            Assert.Equal("WardID", DataMap.PKList["Ward"]);
            Relationship ward = map.GetRelation("Patient", "Ward");
            Assert.Same(map.getTable("Ward"), ward.ToTable);
            Assert.Equal("WardID", ward.ToKeys.Single().Name);
        }

        [Fact]
        public void AccessQueryWithTopLikeDateAndRelationFieldRunsOnSqlite()
        {
            Assert.True(Parser.OpenMapFile(ClinicCopy() + "Clinic.vism"));
            List<Textbox> rows = Open("Cardiology", "txtPatient");
            // Born after 1950 in a ward like "?ardio*", by name, the first two of Anna, Bo, Eva.
            Assert.Equal(new[] { "Anna Cardiology", "Bo Cardiology" }, rows.Select(t => t.Text));
            Assert.Equal(new[] { 0, 20 }, rows.Select(t => t.Top));
            // Anna's key equals her ward's: integer keys come as Int32, which the engine compares.
            Assert.Equal(new[] { 50, 10 }, rows.Select(t => t.Left));
            Assert.Empty(ErrorsOf("Clinic", "Cardiology"));
        }

        [Fact]
        public void SharedColumnNamesIsNullDayFirstDatesAndDateAggregatesGiveAccessResults()
        {
            Assert.True(Parser.OpenMapFile(ClinicCopy() + "Clinic.vism"));
            FormTemplate f = VisEngine.OpenForm("Wards", null, out int clone);
            Func<string, IEnumerable<string>> form = tpl => f.Templates[tpl].RowBundle.Instances.Select(i => ((Textbox)i.cmp).Text);
            Func<string, IEnumerable<string>> db = sql => Query(folder + "Clinic.db", sql).Select(r => (string)r[0]);
            // Ward.Phone and Patients.Phone are two columns, also where the ward has no patient.
            Assert.Equal(db("SELECT W.Phone || '/' || ifnull(P.Phone, '') FROM Ward W LEFT JOIN Patient P ON W.WardID = P.WardID ORDER BY W.WardName, P.Name"),
                form("txtShared"));
            Assert.Equal(db("SELECT Name FROM Patient WHERE Phone IS NULL ORDER BY Name"), form("txtNull"));
            // #02-04-1970# is 4 February (month first); #15-03-1970# is 15 March (day first).
            Assert.Equal(db("SELECT Name FROM Patient WHERE Born > '1970-02-04' AND Born < '1970-03-15'"), form("txtDates"));
            // Max and Min of Born are dates, which Format reads.
            Assert.Equal(db("SELECT strftime('%Y-%m-%d', Max(Born)) || ' ' || strftime('%Y', Min(Born)) FROM Patient GROUP BY WardID ORDER BY WardID"),
                form("txtAggregates"));
            Assert.Empty(ErrorsOf("Clinic", "Wards"));
        }

        [Fact]
        public void UpdateAndDeleteFindTheRowByItsKeyAsReadAndWriteChangedFields()
        {
            ClinicCopy();
            Assert.True(Parser.OpenMapFile(folder + "Clinic.vism"));
            Template tpl = VisEngine.OpenForm("Cardiology", null, out int clone).Templates["txtPatient"];
            RecordSetExpr rs = tpl.RowsExpr;
            Func<string, int> at = name => rs.fields.FindIndex(f => f.prefix == "Patient" && f.fieldName == name);
            DataRow bo = rs.RecordSet.Rows[1];
            bo[at("Name")] = "Bo O'Neil";
            bo[at("Born")] = new DateTime(1986, 2, 3, 4, 5, 6);
            VisEngine.DataMaps[0].getTable("Patient").FireUpdateCommand(bo, tpl, "Patient");

            Assert.Equal(new object[] { "Bo O'Neil", "1986-02-03 04:05:06" },
                Query(folder + "Clinic.db", "SELECT Name, Born || '' FROM Patient WHERE PatientID = 4").Single());
            Assert.Equal("Anna", Query(folder + "Clinic.db", "SELECT Name FROM Patient WHERE PatientID = 2").Single()[0]);

            // An edited key: Bo (4) gets the key 40, and his row is still found by 4.
            Table patient = VisEngine.DataMaps[0].getTable("Patient");
            Func<IEnumerable<string>> patients = () => Query(folder + "Clinic.db", "SELECT PatientID || ' ' || Name FROM Patient ORDER BY PatientID").Select(r => (string)r[0]);
            bo[at("PatientID")] = 40;
            patient.FireUpdateCommand(bo, tpl, "Patient");
            Assert.Equal(new[] { "1 Eva", "2 Anna", "3 Carl", "5 Dan", "40 Bo O'Neil" }, patients());
            // Anna (2) is given Eva's key 1 and then deleted: Anna goes, Eva stays.
            DataRow anna = rs.RecordSet.Rows[0];
            anna[at("PatientID")] = 1;
            Assert.Null(patient.PrepareDeleteCommand(anna, tpl));
            patient.FireDeleteCommands(tpl);
            Assert.Equal(new[] { "1 Eva", "3 Carl", "5 Dan", "40 Bo O'Neil" }, patients());
        }

        [Fact]
        public void DateValueInAQueryKeepsItsCentury()
        {
            Assert.True(Parser.OpenMapFile(ClinicCopy() + "Clinic.vism"));
            // Born after 1 June 1925 is every patient, not those born after 2025.
            FormTemplate f = VisEngine.OpenForm("Born", new Expression[] { new Constant<DateTime>(new DateTime(1925, 6, 1)) }, out int clone);
            Assert.Equal(new[] { "Anna", "Bo", "Carl", "Dan", "Eva" }, f.Templates["txtBorn"].RowBundle.Instances.Select(i => ((Textbox)i.cmp).Text));
            Assert.Empty(ErrorsOf("Clinic", "Born"));
        }

        [Fact]
        public void MapWithASecondDatabaseSectionLoadsAndKeepsTheLast()
        {
            Assert.True(Parser.OpenMapFile(ClinicCopy() + "TwoDatabases.vism"));
            Assert.Single(VisEngine.DataMaps);
            // The relation Ward of the second section joins each patient's ward.
            Assert.Equal(new[] { "Anna Cardiology", "Bo Cardiology" }, Open("Cardiology", "txtPatient").Select(t => t.Text));
            Assert.Empty(ErrorsOf("TwoDatabases", "Cardiology"));
        }

        [Fact]
        public void MapNamingATableTheDatabaseLacksIsLogged()
        {
            Assert.True(Parser.OpenMapFile(ClinicCopy() + "Missing.vism"));
            Error error = ErrorsOf("Missing").Single();
            Assert.Equal("table Nurse", error.propertyName);
            Assert.Equal("The table does not exist in the database", error.ErrorMessage);
            Assert.True(VisEngine.DataMaps[0].TableExists("Patient"));
            Assert.False(VisEngine.DataMaps[0].TableExists("Nurse"));
        }
    }
}
