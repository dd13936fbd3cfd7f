// Runs the built tiaexport.exe under Mono, with TIA Openness 16.0 registered in a registry of its own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace TIAProjectExport.Tests
{
    public class ProgramTests
    {
        private const string SampleProject = @"<Project Name='Plant'>
  <Language Culture='en-US' Reference='true'/>
  <Language Culture='fi-FI'/>
  <MultiLingualGraphic Name='Logo'/>
  <Device Name='PLC_1'><DeviceItem TypeIdentifier='OrderNumber:Cpu'><PlcSoftware Name='PLC_1'/></DeviceItem></Device>
  <DeviceUserGroup Name='Line'>
    <DeviceUserGroup Name='Panels'>
      <Device Name='HMI_1'>
        <DeviceItem TypeIdentifier='OrderNumber:Panel'/>
        <DeviceItem TypeIdentifier='System:Runtime'>
          <HmiTarget>
            <Screen Name='Main'><Button Name='Start'/></Screen>
            <ScreenUserFolder Name='Service'><Screen Name='Diagnostics'/></ScreenUserFolder>
            <ScreenTemplate Name='Frame'/>
            <ScreenTemplateUserFolder Name='Popups'><ScreenTemplate Name='Dialog'/></ScreenTemplateUserFolder>
            <TextList Name='States'/>
            <GraphicList Name='Lamps'/>
            <TagTable Name='Default'/>
            <TagUserFolder Name='Drives'><TagTable Name='Drive tags'/></TagUserFolder>
          </HmiTarget>
        </DeviceItem>
      </Device>
    </DeviceUserGroup>
  </DeviceUserGroup>
</Project>";

        /// <summary>
        /// Climbs four levels from the test binaries' folder to reach the folder that holds stubs
        /// and src. For example, `&lt;root&gt;/tests/bin/Debug/net8.0/` gives `net8.0/..` = Debug,
        /// then bin, then tests, then `&lt;root&gt;`. Static initializers run in textual order, so
        /// this field must stay above FWork, whose initializer reads it.
        /// </summary>
        private static readonly string FRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// Created once, when the class is first used, and shared by every test. Each test writes
        /// to its own subfolder through Out, so tests do not overwrite one another's results.
        /// </summary>
        private static readonly string FWork = CreateWork();

        private static string CreateWork()
        {
            // The "N" format gives 32 hex digits without hyphens, so each run gets a fresh folder
            // name.
            string work = Path.Combine(Path.GetTempPath(), "tiaexport-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // The registration script writes into the registry folder named by MONO_REGISTRY_PATH,
            // so Openness 16.0 is registered only for this run. WaitForExit makes sure the
            // registry is complete before any test starts tiaexport. The script's exit code is not
            // checked.
            ProcessStartInfo info = new ProcessStartInfo("bash");
            info.ArgumentList.Add(Path.Combine(FRoot, "stubs", "register-openness.sh"));
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(work, "registry");
            Process.Start(info).WaitForExit();
            // V18.0 is registered without any public API assembly.
            Directory.CreateDirectory(Path.Combine(work, "registry", "LocalMachine", "software", "siemens", "automation", "openness", "18.0", "publicapi"));
            // Relative project names such as "Plant.ap16" resolve here because Run sets this
            // folder as the working directory. The tests expect the extension to choose the
            // Openness version, so ".ap16" picks the 16.0 registered above.
            File.WriteAllText(Path.Combine(work, "Plant.ap16"), SampleProject);
            return work;
        }

        // Runs tiaexport with the arguments and standard input; gives its standard output and error.
        private static string[] Run(string AInput, params string[] AArgs)
        {
            // Runs the Debug net48 build, so it must be built before the tests run.
            ProcessStartInfo info = new ProcessStartInfo("mono");
            info.ArgumentList.Add(Path.Combine(FRoot, "src", "TIAOpennessExport", "bin", "Debug", "net48", "tiaexport.exe"));
            foreach (string arg in AArgs)
                info.ArgumentList.Add(arg);
            info.WorkingDirectory = FWork;
            // Lets Mono map Windows-style backslash paths and letter case onto the Unix file
            // system. The program's answers show that it builds its paths with backslashes.
            info.Environment["MONO_IOMAP"] = "all";
            // Must match the registry that CreateWork filled, or no Openness version is found.
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(FWork, "registry");
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            Process process = Process.Start(info);
            // Closing standard input gives the interactive session its end of input. Command-line
            // runs pass "" and close it at once.
            process.StandardInput.Write(AInput);
            process.StandardInput.Close();
            // Standard error is drained in the background while standard output is read. Reading
            // both one after the other could stall if the child filled the error pipe first.
            System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Index 0 is standard output and index 1 is standard error.
            return new string[] { output, error.Result };
        }

        /// <summary>
        /// Gives the same absolute path that is passed as `/out=` and later used to find the
        /// results.
        /// </summary>
        private static string Out(string AName)
        {
            return Path.Combine(FWork, AName);
        }

        private static XmlElement Load(string APath)
        {
            XmlDocument document = new XmlDocument();
            document.Load(APath);
            return document.DocumentElement;
        }

        // Each entry of the index names a file beside it that holds the exported object.
        private static void AssertIndex(string AFolder, string AIndex, string AType, params string[] ANames)
        {
            // Names are collected in index order and compared as a sequence. A missing, extra or
            // reordered entry fails the test.
            List<string> names = new List<string>();
            foreach (XmlElement entry in Load(Path.Combine(AFolder, AIndex)).ChildNodes)
            {
                // The path attribute is relative to the folder that holds the index.
                XmlElement exported = Load(Path.Combine(AFolder, entry.GetAttribute("path")));
                // The stub's Export writes the object's own element as the document root. So the
                // root is named after the type, and its Name must match the index entry.
                Assert.Equal(AType, exported.Name);
                Assert.Equal(entry.GetAttribute("name"), exported.GetAttribute("Name"));
                names.Add(entry.GetAttribute("name"));
            }
            Assert.Equal(ANames, names);
        }

        private static void AssertExport(string ADevice)
        {
            XmlElement languages = Load(Path.Combine(ADevice, "languages.xml"));
            // Comes from the Language marked Reference="true" in SampleProject.
            Assert.Equal("en-US", languages.GetAttribute("reference"));
            // Child 1 is the second language, because fi-FI follows en-US in SampleProject.
            Assert.Equal("fi-FI", ((XmlElement)languages.ChildNodes[1]).GetAttribute("name"));
            // Main sits directly in the HmiTarget and Diagnostics sits in the Service user folder.
            // Both appear in one index, with root items listed before folder items.
            AssertIndex(ADevice, "screens.xml", "Screen", "Main", "Diagnostics");
            AssertIndex(Path.Combine(ADevice, "Templates"), "templates.xml", "ScreenTemplate", "Frame", "Dialog");
            AssertIndex(Path.Combine(ADevice, "TextLists"), "textlists.xml", "TextList", "States");
            AssertIndex(Path.Combine(ADevice, "ImageLists"), "imagelists.xml", "GraphicList", "Lamps");
            // Default sits at the tag root and Drive tags sits in the Drives user folder. Both are
            // exported into Variables.
            AssertIndex(Path.Combine(ADevice, "Variables"), "tables.xml", "TagTable", "Default", "Drive tags");
            // Logo is defined at project level, not in the device, yet it is expected inside the
            // device's export folder.
            AssertIndex(Path.Combine(ADevice, "Images"), "images.xml", "MultiLingualGraphic", "Logo");
        }

        [Fact]
        public void ListsDevicesInTheirGroups()
        {
            // Without a device name the program lists devices. `/use=cout` sends the answer line
            // to standard output.
            string[] result = Run("", "Plant.ap16", "/out=" + Out("list"), "/use=cout");

            // The answer is the last line, and its path ends in a backslash-joined file name even
            // on Unix. Trim drops the final newline.
            Assert.EndsWith("VS_OK=" + Out("list") + @"\device.xml", result[0].Trim());
            XmlElement root = Load(Path.Combine(Out("list"), "device.xml"));
            Assert.Equal("Plant", root.GetAttribute("project"));
            // "DEVICE" matches only a direct child of the root, so this finds the ungrouped PLC_1.
            // The id is expected to be the TypeIdentifier of the device's first DeviceItem.
            XmlElement plc = (XmlElement)root.SelectSingleNode("DEVICE");
            Assert.Equal("PLC_1|plc|OrderNumber:Cpu", plc.InnerText + "|" + plc.GetAttribute("type") + "|" + plc.GetAttribute("id"));
            // The device groups Line and Panels are expected as nested GROUP elements, in the same
            // order.
            XmlElement hmi = (XmlElement)root.SelectSingleNode("GROUP[@name='Line']/GROUP[@name='Panels']/DEVICE");
            Assert.Equal("HMI_1|hmi|OrderNumber:Panel", hmi.InnerText + "|" + hmi.GetAttribute("type") + "|" + hmi.GetAttribute("id"));
        }

        [Fact]
        public void ExportsHmiDevice()
        {
            string[] result = Run("", "Plant.ap16", "HMI_1", "/out=" + Out("export"), "/use=cout");

            // An export answers with the device folder, ending in a backslash.
            Assert.EndsWith("VS_OK=" + Out("export") + @"\HMI_1\", result[0].Trim());
            AssertExport(Path.Combine(Out("export"), "HMI_1"));
        }

        [Fact]
        public void InteractiveSessionBrowsesAndExports()
        {
            // One command per line. The output folder is given with a trailing "/", so the
            // expected answers mix "/" and "\" after it.
            string[] result = Run("project Plant.ap16\noutput " + Out("session") + "/\nexport HMI_1\nbrowse\nexit\n");

            string[] lines = result[0].Split('\n');
            // The project and output commands each answer "VS_OK=Ok".
            Assert.Equal("VS_OK=Ok", lines[0].Trim());
            Assert.Equal("VS_OK=Ok", lines[1].Trim());
            // The export answer is followed by a newline, so it is not the last line. Browse
            // answers last.
            Assert.Contains("VS_OK=" + Out("session") + @"/\HMI_1\" + "\n", result[0]);
            Assert.EndsWith("VS_OK=" + Out("session") + @"/\device.xml", result[0].Trim());
            // "//" finds the HMI device at any group depth.
            Assert.Equal("HMI_1", Load(Path.Combine(Out("session"), "device.xml")).SelectSingleNode("//DEVICE[@type='hmi']").InnerText);
            AssertExport(Path.Combine(Out("session"), "HMI_1"));
        }

        [Fact]
        public void HelpPrintsUsage()
        {
            string[] result = Run("", "/help", "/use=cout");

            // The exact text uses "\n", as written on Unix: the usage line, then the failure
            // answer.
            Assert.Equal("tiaexport [project path] [device name] [/out=<outputfolder>]\nVS_FAILED=No valid arguments\n", result[0]);
        }

        [Fact]
        public void AnswerGoesToStandardErrorAndVerbosePrintsEachObject()
        {
            // With `/use=cerr` only the answer line goes to standard error. The `/verbose`
            // progress lines stay on standard output.
            string[] result = Run("", "Plant.ap16", "HMI_1", "/out=" + Out("cerr"), "/use=cerr", "/verbose");

            Assert.Contains("Exporting screen 'Diagnostics' =>", result[0]);
            Assert.DoesNotContain("VS_OK", result[0]);
            Assert.Equal("VS_OK=" + Out("cerr") + @"\HMI_1\", result[1].Trim());
        }

        [Fact]
        public void ReportsProjectsThatCannotBeUsed()
        {
            // These copies differ only in name. Plant.txt has valid content under an extension the
            // tests expect to be refused. Broken.ap16 is not XML, so the stub's Open fails while
            // loading it.
            File.WriteAllText(Out("Plant.ap17"), SampleProject);
            File.WriteAllText(Out("Plant.ap18"), SampleProject);
            File.WriteAllText(Out("Plant.txt"), SampleProject);
            File.WriteAllText(Out("Broken.ap16"), "not a project");

            Assert.EndsWith("VS_FAILED=Project is not found", Run("", "Missing.ap16", "/use=cout")[0].Trim());
            Assert.EndsWith("VS_FAILED=Project file is invalid", Run("", "Plant.txt", "/use=cout")[0].Trim());
            // Only 16.0 and 18.0 were registered by CreateWork, so V17.0 is reported as not
            // installed.
            Assert.EndsWith("VS_FAILED=TIA Openness V17.0 is not installed", Run("", "Plant.ap17", "/use=cout")[0].Trim());
            // 18.0 exists in the registry only as an empty publicapi folder.
            Assert.EndsWith("VS_FAILED=TIA openness V18.0 public API assemblies not found", Run("", "Plant.ap18", "/use=cout")[0].Trim());
            Assert.EndsWith("VS_FAILED=Could not open the project", Run("", "Broken.ap16", "/out=" + Out("broken"), "/use=cout")[0].Trim());
        }

        [Fact]
        public void ReportsDevicesThatCannotBeExported()
        {
            // HMI_9 is in no group, and no device of that name exists.
            Assert.EndsWith("VS_FAILED=Device 'HMI_9' is not found", Run("", "Plant.ap16", "HMI_9", "/out=" + Out("missing"), "/use=cout")[0].Trim());
            // PLC_1 exists, but its DeviceItem holds PlcSoftware and no HmiTarget.
            Assert.EndsWith("VS_FAILED=Device 'PLC_1' is not HMI device", Run("", "Plant.ap16", "PLC_1", "/out=" + Out("plc"), "/use=cout")[0].Trim());
        }

        [Fact]
        public void ReportsWrongConsoleCommands()
        {
            // "load" is not a command. "export" fails without a name, even after a project is set.
            // The exact match shows that "exit" prints nothing.
            string[] result = Run("load Plant.ap16\nproject Plant.ap16\nexport\nexit\n");

            Assert.Equal("VS_FAILED=unknown command\nVS_OK=Ok\nVS_FAILED=Device name is not given\n", result[0]);
        }
    }
}
