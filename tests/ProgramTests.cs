/*
 * Runs the whole program end to end: helpers write an AutoDrive config with mapmarker entries and
 * a vehicles file into the test's folder, and Run calls the entry point and returns what it
 * printed. Load, Backups and AssertMarkers then read back the sorted markers, the vehicle
 * attributes, the backups and the messages. Console output and the current directory belong to the
 * whole process, so each is restored in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AutoDriveSort.Tests
{
    // Starts the program through its entry point, on savegame files written into a fresh folder
    // for each run, since a backup is named by the second.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A GUID without dashes makes the folder unique, and xUnit builds a new instance for each
        /// test, so every test gets its own folder; Dispose removes it together with all backups.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "AutoDriveSort" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(this._Folder);
        }

        public void Dispose()
        {
            Directory.Delete(this._Folder, true);
        }

        /// <summary>
        /// Output is captured by swapping Console.Out, and the old writer is put back even if the
        /// entry point throws, so later tests print normally.
        /// </summary>
        private static string Run(params string[] args)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Wrapping args in an object array makes Invoke pass it as the one string[]
                // parameter rather than spreading its strings.
                typeof(Arguments).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        private void WriteConfig(string useFolders, params string[] markers)
        {
            File.WriteAllText(Path.Combine(this._Folder, "AutoDrive_config.xml"),
                "<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"no\" ?>\n<AutoDrive>\n" + useFolders +
                "<mapmarker>" + string.Concat(markers) + "</mapmarker>\n</AutoDrive>\n");
        }

        private static string Marker(int number, string name, string group)
        {
            // Marker(3, "Barn", "All") gives mm3 with id 30, so an id shows where a marker came
            // from after renumbering; the flag child is expected to be gone after sorting.
            return string.Format("<mm{0}><id>{0}0</id><name>{1}</name><group>{2}</group><flag>1</flag></mm{0}>", number, name, group);
        }

        private void WriteVehicles(string content)
        {
            File.WriteAllText(Path.Combine(this._Folder, "vehicles.xml"), "<vehicles>" + content + "</vehicles>");
        }

        private XElement Load(string name)
        {
            return XElement.Load(Path.Combine(this._Folder, name));
        }

        private string[] Backups(string name)
        {
            // Backup names carry a fourteen-digit timestamp, so ordering by name also orders them
            // from oldest to newest.
            return Directory.GetFiles(this._Folder, name + ".*.bak").Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        private void AssertMarkers(params string[] names)
        {
            var markers = this.Load("AutoDrive_config.xml").Element("mapmarker").Elements().ToList();
            // Element names must run mm1, mm2 and so on in order, whatever numbers the markers had
            // before.
            Assert.Equal(Enumerable.Range(1, names.Length).Select(i => "mm" + i), markers.Select(m => m.Name.LocalName));
            Assert.Equal(names, markers.Select(m => (string)m.Element("name")));
        }

        [Fact]
        public void SortsMarkersByNameInTheCurrentFolder()
        {
            this.WriteConfig("", Marker(1, "Silo", "All"), Marker(2, "Field", "Farm"), Marker(3, "Barn", "All"));
            this.WriteVehicles("");
            var current = Directory.GetCurrentDirectory();
            // Without -dir the program works in the current directory.
            Directory.SetCurrentDirectory(this._Folder);
            try
            {
                Assert.Contains("Done...", Run());
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }

            this.AssertMarkers("Barn", "Field", "Silo");
            var first = this.Load("AutoDrive_config.xml").Element("mapmarker").Element("mm1");
            Assert.Equal(new[] { "id", "name", "group" }, first.Elements().Select(e => e.Name.LocalName));
            // Barn was mm3 with id 30; it moves to mm1 and keeps its id.
            Assert.Equal("30", (string)first.Element("id"));
            var backup = Assert.Single(this.Backups("AutoDrive_config.xml"));
            Assert.Matches(@"^AutoDrive_config\.xml\.\d{14}\.bak$", backup);
            Assert.Contains("<mm1><id>10</id><name>Silo</name>", File.ReadAllText(Path.Combine(this._Folder, backup)));
        }

        [Fact]
        public void SortsGroupAllFirstThenByGroupAndName()
        {
            this.WriteConfig("<useFolders>2</useFolders>",
                Marker(1, "Zoo", "Zeta"), Marker(2, "Silo", "All"), Marker(3, "Yard", "Alpha"),
                Marker(4, "Barn", "All"), Marker(5, "Arch", "Zeta"));
            this.WriteVehicles("");

            Assert.Contains("Done...", Run("-dir", this._Folder));

            // With useFolders 2, group All comes first, then the other groups by name (Alpha
            // before Zeta), then names within each group: Barn, Silo; Yard; Arch, Zoo.
            this.AssertMarkers("Barn", "Silo", "Yard", "Arch", "Zoo");
        }

        [Fact]
        public void CarriesNewNumbersIntoVehicles()
        {
            this.WriteConfig("", Marker(1, "Silo", "All"), Marker(2, "Barn", "All"), Marker(3, "Field", "All"));
            // Sorting gives Barn 1, Field 2, Silo 3, so old 1 becomes 3, 2 becomes 1 and 3 becomes
            // 2; 7 names no marker and is left as it is.
            this.WriteVehicles("<vehicle><AutoDriveVehicleData WorkToolParkDestination=\"1\" parkDestination=\"3\" />" +
                "<AutoDrive parkDestination=\"2\" firstMarker=\"1\" secondMarker=\"7\" /></vehicle>");

            Assert.Contains("Done...", Run("-dir", this._Folder));

            var vehicles = this.Load("vehicles.xml");
            var data = vehicles.Descendants("AutoDriveVehicleData").Single();
            Assert.Equal("3", (string)data.Attribute("WorkToolParkDestination"));
            Assert.Equal("2", (string)data.Attribute("parkDestination"));
            var autoDrive = vehicles.Descendants("AutoDrive").Single();
            Assert.Equal("1", (string)autoDrive.Attribute("parkDestination"));
            Assert.Equal("3", (string)autoDrive.Attribute("firstMarker"));
            Assert.Equal("7", (string)autoDrive.Attribute("secondMarker"));
            Assert.Single(this.Backups("vehicles.xml"));
        }

        [Fact]
        public void KeepsOnlyTheNewestBackups()
        {
            this.WriteConfig("", Marker(1, "Silo", "All"));
            this.WriteVehicles("");
            foreach (var name in new[] { "AutoDrive_config.xml", "vehicles.xml" })
            {
                File.WriteAllText(Path.Combine(this._Folder, name + ".20200101000000.bak"), "");
                File.WriteAllText(Path.Combine(this._Folder, name + ".20210101000000.bak"), "");
            }

            // With -backups 2 each file has three backups after the run, so the oldest is deleted
            // and the newer pre-made one sorts before the backup just written.
            Assert.Contains("Done...", Run("-dir", this._Folder, "-backups", "2"));

            foreach (var name in new[] { "AutoDrive_config.xml", "vehicles.xml" })
            {
                var kept = this.Backups(name);
                Assert.Equal(2, kept.Length);
                Assert.Equal(name + ".20210101000000.bak", kept[0]);
            }
        }

        [Fact]
        public void RefusesWithAMessage()
        {
            // Each run stops at a different check: a non-numeric backup count, a missing folder, a
            // missing config, then a config the program rejects without writing a backup.
            Assert.Contains("Number of backups not a number", Run("-dir", this._Folder, "-backups", "three"));

            var missing = Path.Combine(this._Folder, "missing");
            Assert.Contains("Directory '" + missing + "' not found.", Run("-dir", missing));

            Assert.Contains("AutoDrive_config.xml' not found", Run("-dir", this._Folder));

            File.WriteAllText(Path.Combine(this._Folder, "AutoDrive_config.xml"),
                "<?xml version=\"1.0\" ?>\n<!-- saved -->\n<AutoDrive><mapmarker /></AutoDrive>\n");
            Assert.Contains("not the AutoDrive config file.", Run("-dir", this._Folder));
            Assert.Empty(this.Backups("AutoDrive_config.xml"));
        }

        [Fact]
        public void RefusesAMissingVehiclesFileAfterRenumbering()
        {
            this.WriteConfig("", Marker(1, "Silo", "All"), Marker(2, "Barn", "All"));

            // Markers are sorted and saved before the missing vehicles file is noticed, and the
            // run ends without printing Done....
            var output = Run("-dir", this._Folder);

            Assert.Contains("vehicles.xml' not found", output);
            Assert.DoesNotContain("Done...", output);
            this.AssertMarkers("Barn", "Silo");
        }

        [Fact]
        public void ReportsAMarkerNotNamedMmNumber()
        {
            this.WriteConfig("", "<marker1><id>1</id><name>Silo</name></marker1>");
            this.WriteVehicles("");

            // A mapmarker child not named mm with a number ends in the general error message
            // rather than a specific one.
            Assert.Contains("Something went wrong: ", Run("-dir", this._Folder));
        }
    }
}
