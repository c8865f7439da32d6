/*
 * Sorts the map markers in an AutoDrive config file, renumbers them in the new order, then
 * rewrites each marker number found in the vehicles file so it still points at the same marker.
 * Main reads the dir and backups options through Arguments, checks the folder and config file, and
 * copies the config to a timestamped .bak. It then rebuilds and saves the mapmarker element while
 * filling a dictionary from each marker's old number to its new one. That dictionary is the only
 * state carried into the second half, which backs up, translates and saves vehicles.xml and then
 * prunes old backups. Pre1106 repeats the same pass in the current directory with fewer checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AutoDriveSort
{
    internal class Program
    {
        /// <summary>
        /// Each check up to the config test prints a reason and returns before any file is written;
        /// any exception from a later step is reported by the catch at the end.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                var path = Directory.GetCurrentDirectory();
                // The value 99 means keep every backup, because pruning at the end runs only when
                // the value differs from 99, so passing -backups 99 also keeps all of them.
                var backups = 99;

                var arguments = new Arguments(args);

                // Arguments stores options in a StringDictionary, so the lookup ignores case and
                // yields null when the option is absent; a bare -dir with no value yields "true",
                // which then fails the directory check.
                var directory = arguments["dir"];
                if (!string.IsNullOrWhiteSpace(directory))
                    path = directory;

                var backup = arguments["backups"];
                if (!string.IsNullOrWhiteSpace(backup))
                {
                    // Any int is accepted here, including 0 or negative values; the pruning at the
                    // end shows what those do.
                    if (!int.TryParse(backup, out backups))
                    {
                        Console.WriteLine("Number of backups not a number");
                        Console.WriteLine("Stopping, doing nothing");
                        return;
                    }
                }

                // Trim removes every double quote at either end, not just one pair as the quote
                // stripping in Arguments does.
                path = path.Trim('\"');
                if (!Directory.Exists(path))
                {
                    Console.WriteLine("Directory '" + path + "' not found.");
                    Console.WriteLine("Stopping, doing nothing");
                    return;
                }

                var xmlConfig = path + "\\AutoDrive_config.xml";
                if (!File.Exists(xmlConfig))
                {
                    Console.WriteLine("File '" + xmlConfig + "' not found");
                    Console.WriteLine("Stopping, doing nothing");
                    return;
                }

                var translateBackDestination = new Dictionary<int, int>();

                var foundAD = false;
                // Only the first two lines are checked for the <AutoDrive> tag, so a root tag
                // placed after a longer prolog is rejected; foundAD is overwritten on each line
                // and the loop stops at the first hit.
                string[] testStrings = File.ReadLines(xmlConfig).Take(2).ToArray();
                foreach (string testString in testStrings)
                {
                    foundAD = testString.Contains("<AutoDrive>");
                    if (foundAD)
                        break;
                }

                if (!foundAD)
                {
                    Console.WriteLine("File '" + xmlConfig + "' not the AutoDrive config file.");
                    Console.WriteLine("Stopping, doing nothing");
                    return;
                }

                Console.WriteLine(xmlConfig);
                // File.Copy does not overwrite, so a second run within the same second throws here
                // and the catch reports it before the config is changed; the stamp's digits sort
                // in time order, which the pruning relies on.
                File.Copy(xmlConfig, xmlConfig + string.Format(".{0:yyyyMMddHHmmss}.bak", DateTime.Now));
                var xmlFile = XElement.Load(xmlConfig);

                // More than one useFolders element makes SingleOrDefault throw; when there is
                // none, grouping stays off.
                var useFolders = xmlFile.Descendants("useFolders").SingleOrDefault();

                bool hasFolders = false;
                if (useFolders != null)
                {
                    // Only the first character is tested, so any value starting with 2 turns
                    // grouping on; an empty value makes Substring throw and the catch ends the
                    // run.
                    hasFolders = useFolders.Value.Substring(0, 1) == "2";
                }

                // With no mapmarker element this is null and the next Elements call throws; more
                // than one makes SingleOrDefault throw, in both cases before the config is
                // rewritten.
                var mapmarker = xmlFile.Descendants("mapmarker").SingleOrDefault();
                List<XElement> newMM;
                if (!hasFolders)
                {
                    // Markers without a name child sort as null, which OrderBy places before all
                    // named markers.
                    newMM = mapmarker.Elements().OrderBy(x => (string)x.Element("name")).ToList();
                }
                else
                {
                    // Markers in group "All" come first by name, then the rest by group and then
                    // name; a marker with no group child falls into the second list, where its
                    // null group sorts first.
                    newMM = mapmarker.Elements().Where(x => (string)x.Element("group") == "All").OrderBy(x => (string)x.Element("name")).ToList();
                    var t2 = mapmarker.Elements().Where(x => (string)x.Element("group") != "All").OrderBy(x => (string)x.Element("group")).ThenBy(x => (string)x.Element("name")).ToList();
                    newMM.AddRange(t2);
                }

                var newMarkerConfig = new XElement("mapmarker");

                int n = 0;
                foreach (var marker in newMM)
                {
                    n++;
                    // The old number comes from the element name, so mm12 gives 12; a remainder
                    // that is not an integer makes int.Parse throw.
                    var origMarkerId = int.Parse(marker.Name.LocalName.Replace("mm", string.Empty));
                    // Maps old number to new one-based position. Example: mm1 Silo, mm2 Farm, mm3
                    // Barn sorted by name give Barn, Farm, Silo, so the map is 3 to 1, 2 to 2, 1
                    // to 3. Two names parsing to the same number make Add throw.
                    translateBackDestination.Add(origMarkerId, n);

                    // Only the id, name and group children move into the new element; other
                    // children of the old marker are dropped, and a missing one is skipped since
                    // Add ignores null. The id child keeps its old value; only the element name
                    // changes.
                    var el = new XElement("mm" + n);
                    el.Add(marker.Element("id"));
                    el.Add(marker.Element("name"));
                    el.Add(marker.Element("group"));
                    newMarkerConfig.Add(el);
                }

                // ReplaceWith puts the new element where the old one stood among its siblings.
                mapmarker.ReplaceWith(newMarkerConfig);

                var xmlSettings = new XmlWriterSettings()
                {
                    OmitXmlDeclaration = true,
                    Indent = true
                };

                // Overwrites the config file without an XML declaration and with indentation; the
                // .bak copy keeps the earlier text.
                using (var xmlWriter = XmlWriter.Create(xmlConfig, xmlSettings))
                {
                    xmlFile.Save(xmlWriter);
                }

                // Takes the first file whose name ends with vehicles.xml, so any file with that
                // ending qualifies and the folder listing order decides between several.
                var xmlVehicle = Directory.GetFiles(path)
                                .Where(f => f.EndsWith("vehicles.xml")).FirstOrDefault();
                if (xmlVehicle == null)
                {
                    Console.WriteLine("File '" + path + "\\vehicles.xml' not found");
                    Console.WriteLine("Stopping, doing nothing");
                    return;
                }

                Console.WriteLine(xmlVehicle);
                File.Copy(xmlVehicle, xmlVehicle + string.Format(".{0:yyyyMMddHHmmss}.bak", DateTime.Now));
                var xmlVehicleFile = XElement.Load(xmlVehicle);

                // Each number is looked up in the map; a hit is replaced by the new position and a
                // miss is left as it is, while a non-integer value makes int.Parse throw. With the
                // map above, parkDestination="3" becomes "1".
                foreach (var vehicle in xmlVehicleFile.Descendants("AutoDriveVehicleData"))
                {
                    int target = 0;
                    foundAD = false;
                    var workToolPark = vehicle.Attribute("WorkToolParkDestination");
                    if (workToolPark != null)
                    {
                        foundAD = translateBackDestination.TryGetValue(int.Parse(workToolPark.Value), out target);
                        if (foundAD)
                        {
                            workToolPark.Value = target.ToString();
                        }
                    }
                    var park = vehicle.Attribute("parkDestination");
                    if (park != null)
                    {
                        foundAD = translateBackDestination.TryGetValue(int.Parse(park.Value), out target);
                        if (foundAD)
                        {
                            park.Value = target.ToString();
                        }
                    }
                }

                // AutoDrive elements get the same translation for parkDestination, firstMarker and
                // secondMarker; each attribute is handled on its own, so a missing one does not
                // stop the others.
                foreach (var autoDrive in xmlVehicleFile.Descendants("AutoDrive"))
                {
                    int markerPosition = 0;
                    foundAD = false;

                    var park = autoDrive.Attribute("parkDestination");
                    if (park != null)
                    {
                        foundAD = translateBackDestination.TryGetValue(int.Parse(park.Value), out markerPosition);
                        if (foundAD)
                        {
                            park.Value = markerPosition.ToString();
                        }
                    }
                    var firstmarker = autoDrive.Attribute("firstMarker");
                    if (firstmarker != null)
                    {
                        markerPosition = 0;
                        foundAD = translateBackDestination.TryGetValue(int.Parse(firstmarker.Value), out markerPosition);
                        if (foundAD)
                        {
                            firstmarker.Value = markerPosition.ToString();
                        }
                    }
                    var secondmarker = autoDrive.Attribute("secondMarker");
                    if (secondmarker != null)
                    {
                        markerPosition = 0;
                        foundAD = translateBackDestination.TryGetValue(int.Parse(secondmarker.Value), out markerPosition);
                        if (foundAD)
                        {
                            secondmarker.Value = markerPosition.ToString();
                        }
                    }
                }

                var xmlVehicleSettings = new XmlWriterSettings()
                {
                    OmitXmlDeclaration = true,
                    Indent = true
                };

                using (var xmlVehicleWriter = XmlWriter.Create(xmlVehicle, xmlVehicleSettings))
                {
                    xmlVehicleFile.Save(xmlVehicleWriter);
                }

                // Keeps the newest copies of each file: names sort oldest first by stamp, and Take
                // picks all but the last ones for deletion. Example: five config backups with
                // -backups 2 delete the three oldest. A count at or above the number of files
                // deletes nothing, while 0 or any negative value deletes every backup, including
                // the ones just made.
                if (backups != 99)
                {
                    // The fourteen ? wildcards stand in the position of the yyyyMMddHHmmss stamp
                    // that the backup copies carry.
                    var fileNames1 = Directory.GetFiles(path, "AutoDrive_config.xml.??????????????.bak").OrderBy(f => f);
                    foreach (var f in fileNames1.Take(fileNames1.Count() - backups))
                    {
                        File.Delete(f);
                    }
                    var fileNames2 = Directory.GetFiles(path, "vehicles.xml.??????????????.bak").OrderBy(f => f);
                    foreach (var f in fileNames2.Take(fileNames2.Count() - backups))
                    {
                        File.Delete(f);
                    }
                }

                Console.WriteLine("Done...");
            }
            catch (Exception ex)
            {
                // Files saved before the failure stay changed; ReadKey keeps the console open only
                // on this error path.
                Console.WriteLine("Something went wrong: " + ex.Message);
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Runs the same marker sort and renumbering, but only in the current directory, on the
        /// first file matching AutoDrive*.xml whose first two lines contain &lt;AutoDrive&gt;. It
        /// prunes no backups and has no catch, so exceptions reach the caller. If no config file
        /// qualifies, the map stays empty and vehicles.xml is still backed up and resaved with its
        /// numbers unchanged.
        /// </summary>
        private void Pre1106()
        {
            var path = Directory.GetCurrentDirectory();
            var fileNames = Directory.GetFiles(path, "AutoDrive*.xml");

            var translateBackDestination = new Dictionary<int, int>();

            foreach (var file in fileNames)
            {
                var foundAD = false;
                string[] testStrings = File.ReadLines(file).Take(2).ToArray();
                foreach (string testString in testStrings)
                {
                    foundAD = testString.Contains("<AutoDrive>");
                    if (foundAD)
                        break;
                }

                if (foundAD)
                {
                    Console.WriteLine(file);
                    File.Copy(file, file + string.Format(".{0:yyyyMMddHHmmss}.bak", DateTime.Now));
                    var xmlFile = XElement.Load(file);

                    var useFolders = xmlFile.Descendants("useFolders").SingleOrDefault();

                    bool hasFolders = false;
                    if (useFolders != null)
                    {
                        hasFolders = useFolders.Value.Substring(0, 1) == "2";
                    }

                    var mapmarker = xmlFile.Descendants("mapmarker").SingleOrDefault();
                    List<XElement> newMM;
                    if (!hasFolders)
                    {
                        newMM = mapmarker.Elements().OrderBy(x => (string)x.Element("name")).ToList();
                    }
                    else
                    {
                        newMM = mapmarker.Elements().Where(x => (string)x.Element("group") == "All").OrderBy(x => (string)x.Element("name")).ToList();
                        var t2 = mapmarker.Elements().Where(x => (string)x.Element("group") != "All").OrderBy(x => (string)x.Element("group")).ThenBy(x => (string)x.Element("name")).ToList();
                        newMM.AddRange(t2);
                    }

                    var newMarkerConfig = new XElement("mapmarker");

                    int n = 0;
                    foreach (var marker in newMM)
                    {
                        n++;
                        var origMarkerId = int.Parse(marker.Name.LocalName.Replace("mm", string.Empty));
                        translateBackDestination.Add(origMarkerId, n);

                        var el = new XElement("mm" + n);
                        el.Add(marker.Element("id"));
                        el.Add(marker.Element("name"));
                        el.Add(marker.Element("group"));
                        newMarkerConfig.Add(el);
                    }

                    mapmarker.ReplaceWith(newMarkerConfig);

                    var xmlSettings = new XmlWriterSettings()
                    {
                        OmitXmlDeclaration = true,
                        Indent = true
                    };

                    using (var xmlWriter = XmlWriter.Create(file, xmlSettings))
                    {
                        xmlFile.Save(xmlWriter);
                    }
                    // The break ends the scan after the first config file processed, so further
                    // matching files are left alone.
                    break;
                }
            }

            var xmlVehicle = Directory.GetFiles(path)
                            .Where(f => f.EndsWith("vehicles.xml")).FirstOrDefault();
            if (xmlVehicle == null)
            {
                // Returns without a message when no vehicles file is found.
                return;
            }

            Console.WriteLine(xmlVehicle);
            File.Copy(xmlVehicle, xmlVehicle + string.Format(".{0:yyyyMMddHHmmss}.bak", DateTime.Now));
            var xmlVehicleFile = XElement.Load(xmlVehicle);

            foreach (var vehicle in xmlVehicleFile.Descendants("AutoDriveVehicleData"))
            {
                var workToolPark = vehicle.Attribute("WorkToolParkDestination");
                // Vehicles without this attribute are skipped; parkDestination on these elements
                // is not translated here, unlike in Main.
                if (workToolPark == null)
                {
                    continue;
                }

                int target = 0;
                var foundTranslation = translateBackDestination.TryGetValue(int.Parse(workToolPark.Value), out target);
                if (foundTranslation)
                {
                    workToolPark.Value = target.ToString();
                }
            }

            foreach (var autoDrive in xmlVehicleFile.Descendants("AutoDrive"))
            {
                int markerPosition = 0;

                var park = autoDrive.Attribute("parkDestination");
                if (park != null)
                {
                    var foundTranslation = translateBackDestination.TryGetValue(int.Parse(park.Value), out markerPosition);
                    if (foundTranslation)
                    {
                        park.Value = markerPosition.ToString();
                    }
                }
                var firstmarker = autoDrive.Attribute("firstMarker");
                if (firstmarker != null)
                {
                    markerPosition = 0;
                    var foundTranslation = translateBackDestination.TryGetValue(int.Parse(firstmarker.Value), out markerPosition);
                    if (foundTranslation)
                    {
                        firstmarker.Value = markerPosition.ToString();
                    }
                }
                var secondmarker = autoDrive.Attribute("secondMarker");
                if (secondmarker != null)
                {
                    markerPosition = 0;
                    var foundTranslation = translateBackDestination.TryGetValue(int.Parse(secondmarker.Value), out markerPosition);
                    if (foundTranslation)
                    {
                        secondmarker.Value = markerPosition.ToString();
                    }
                }
            }

            var xmlVehicleSettings = new XmlWriterSettings()
            {
                OmitXmlDeclaration = true,
                Indent = true
            };

            using (var xmlVehicleWriter = XmlWriter.Create(xmlVehicle, xmlVehicleSettings))
            {
                xmlVehicleFile.Save(xmlVehicleWriter);
            }

            Console.WriteLine("Done...");
        }
    }
}
