/*
 * Opens a TIA Portal project headlessly through the Openness API and either lists its PLC and HMI
 * devices as XML or exports one HMI device into a folder tree of XML files with index files. With
 * a project argument it runs once and reports a single "VS_OK=..." or "VS_FAILED=..." text through
 * SetExit; without one it reads commands from stdin and answers each on stdout. The required order
 * is: derive the version from the file extension, find the Openness registry key, register
 * TiaResolver so Siemens assemblies load from the paths that key names, then start the portal.
 * Shared static state ties the steps together: FTiaApiKey drives assembly resolution, and
 * FExportPath is the current target folder that export steps move into subfolders and restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Xml;

using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Globalization;
using Siemens.Engineering.Library;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Communication;
using Siemens.Engineering.Hmi.TextGraphicList;
using HmiLanguage = Siemens.Engineering.Hmi.Globalization;

namespace TIAProjectExport
{
    /// <summary>
    /// All state lives in static members shared by the argument path and the console command loop;
    /// export helpers read FExportPath as the folder to write into, so each helper that works in a
    /// subfolder saves and restores it.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Selectors for RunTIAPortal: TIA_GETDEVICENAME writes the device list, TIA_EXPORTPROJECT
        /// exports the device named in FDeviceName.
        /// </summary>
        public const int TIA_GETDEVICENAME = 1;
        public const int TIA_EXPORTPROJECT = 2;
        /// <summary>
        /// HKLM path to which the version and TIA_PUBLIC_API are appended, e.g.
        /// "...Openness\16.0\PublicAPI"; the code expects that key's subkeys to be four-part
        /// version strings whose values are assembly file paths.
        /// </summary>
        private const string TIA_OPENNESS_REGKEY = @"SOFTWARE\Siemens\Automation\Openness\";
        private const string TIA_PUBLIC_API = @"\PublicAPI";
        /// <summary>
        /// Console mode keeps the portal and project in these across commands; the argument path
        /// stores only the portal here and keeps its project in a local.
        /// </summary>
        private static TiaPortal FTiaPortal { get; set; }
        private static Project FTiaProject { get; set; }

        /// <summary>
        /// Only a default; Main replaces it from the project file extension, and console mode from
        /// each "project" command.
        /// </summary>
        private static string FTiaVersion = "16.0";
        /// <summary>
        /// Empty means a folder named after the project under the temp directory, chosen by
        /// SetExportPath or CreateExportFolder.
        /// </summary>
        private static string FExportPath = "";
        private static string FProjectPath = "";
        private static string FDeviceName = "";
        /// <summary>
        /// Full HKLM path of the chosen PublicAPI version subkey; empty means no usable install has
        /// been found yet, so TiaResolver declines every request and console commands refuse to
        /// run.
        /// </summary>
        private static string FTiaApiKey = "";
        private static bool FVerbose = false;
        /// <summary>
        /// Result channel for SetExit: clipboard by default, stdout after /use=cout, stderr after
        /// /use=cerr.
        /// </summary>
        private static bool FUseClipboard = true;
        private static bool FUseCout = false;

        /// <summary>
        /// Clipboard.SetText in SetExit requires a single-threaded apartment on the calling thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // With quick edit off, a mouse click in the console window cannot start a text
            // selection that holds up console writes.
            NativeFunctions.DisableQuickEdit();
            // ParseArg returns true only when help was requested; the failure text then goes out
            // through whichever /use= channel was parsed, since all arguments are read first.
            if (ParseArg(args))
            {
                SetExit("VS_FAILED=No valid arguments");
                return;
            }
            
            // No project argument switches to console mode, which runs until an "exit" line.
            if (string.IsNullOrEmpty(FProjectPath))
            {
                ConsoleInput();
                return;
            }

            // "VS_NO" as the device argument counts as no device, so the run lists devices instead
            // of exporting.
            if (FDeviceName == "VS_NO")
                FDeviceName = "";

            if (File.Exists(FProjectPath) == false)
            {
                Console.WriteLine("Project '{0}' is not found", FProjectPath);
                SetExit("VS_FAILED=Project is not found");
                return;
            }
            // The version comes from the extension alone, e.g. "Line1.ap17" gives "17.0"; the file
            // content is not inspected.
            FTiaVersion = GetTiaVersion(FProjectPath);
            if (string.IsNullOrEmpty(FTiaVersion))
            {
                Console.WriteLine("Unknown project file");
                SetExit("VS_FAILED=Project file is invalid");
                return;
            }
            // CheckTIAOpenness must fill FTiaApiKey before SetExportPath registers TiaResolver,
            // and both must finish before RunTIAPortal touches Siemens.Engineering types.
            if (CheckTIAOpenness() == false)
                return;
            if (SetExportPath() == false)
                return;

            // Start TIA portal without user interface.
            if (string.IsNullOrEmpty(FDeviceName))
                RunTIAPortal(TIA_GETDEVICENAME);
            else
                RunTIAPortal(TIA_EXPORTPROJECT);
        } 
        /// <summary>
        /// Flags are matched exactly and case-sensitively; any other argument is positional: the
        /// first fills FProjectPath and each later one overwrites FDeviceName, so the last wins.
        /// Example: "Line1.ap16 HMI_1 /out=C:\x /use=cout" sets project, device, export folder and
        /// stdout reporting.
        /// </summary>
        private static bool ParseArg(string[] args)
        {
            bool help = false;
            foreach (string s in args)
            {
                if (s == "/help")
                    help = true;
                else if (s == "/?")
                    help = true;
                else if (s == "/verbose")
                    FVerbose = true;
                else if (s.StartsWith("/out="))
                    FExportPath = s.Substring(5);
                else if (s == "/use=cout")
                {
                    // cout and cerr both turn the clipboard off; the last /use= argument wins.
                    FUseCout = true;
                    FUseClipboard = false;
                }
                else if (s == "/use=cerr")
                {
                    FUseCout = false;
                    FUseClipboard = false;
                }
                else if (string.IsNullOrEmpty(FProjectPath))
                    FProjectPath = s;
                else
                    FDeviceName = s;
            }

            if (help)
                ShowHelp();
            return help;
        }
        /// <summary>
        /// The one place argument mode reports its outcome; the text is always a "VS_OK=..." or
        /// "VS_FAILED=..." string meant for the calling program.
        /// </summary>
        private static void SetExit(string msg)
        {
            if (FUseClipboard)
                System.Windows.Forms.Clipboard.SetText(msg);
            else if (FUseCout)
                Console.WriteLine(msg);
            else
                Console.Error.WriteLine(msg);
        }
        private static void ShowHelp()
        {
            Console.WriteLine("tiaexport [project path] [device name] [/out=<outputfolder>]");
        }
        private static UInt32 GetAsVersion(string text)
        {
            string[] subs;
            UInt32 major;
            UInt32 minor;
            UInt32 build;
            UInt32 revision;

            subs = text.Split('.');
            major = Convert.ToUInt32(subs[0]);
            minor = Convert.ToUInt32(subs[1]);
            build = Convert.ToUInt32(subs[2]);
            revision = Convert.ToUInt32(subs[3]);
            return (major << 24) | (minor << 16) | (build << 8) | revision;
        }
        private static string GetTiaVersion(string path)
        {
            // ToLower makes the extension match case-insensitive; any unlisted extension yields
            // "", which every caller treats as an unknown project file.
            string ext = Path.GetExtension(path).ToLower();
            // V13 extension is 'ap13'
            if (ext == ".ap13")
                return "13.0";
            // V14 extension is 'ap14'
            if (ext == ".ap14")
                return "14.0";
            // V15 extension is 'ap15'
            if (ext == ".ap15")
                return "15.0";
            // V15.1 extension is 'ap15_1'
            if (ext == ".ap15_1")
                return "15.1";
            // Later releases follow the plain "apNN" pattern.
            if (ext == ".ap16")
                return "16.0";
            if (ext == ".ap17")
                return "17.0";
            if (ext == ".ap18")
                return "18.0";
            if (ext == ".ap19")
                return "19.0";
            if (ext == ".ap20")
                return "20.0";
            return "";
        }
        /// <summary>
        /// Same search as CheckTIAOpenness but returns the winning key path instead of storing it
        /// and prints nothing; "" when the version key is absent or no subkey qualifies. The base
        /// key is opened with the version argument while each subkey path is built from
        /// FTiaVersion, so the console loop assigns FTiaVersion before calling.
        /// </summary>
        private static string GetTiaAssemblyKey(string version)
        {
            RegistryKey tiaApiKey;
            tiaApiKey = Registry.LocalMachine.OpenSubKey(TIA_OPENNESS_REGKEY + version + TIA_PUBLIC_API);
            if (tiaApiKey == null)
                return "";
            // Some times the registry key is empty, so find latest available.
            string result = "";
            string[] versions;
            uint currentVersion = 0;

            versions = tiaApiKey.GetSubKeyNames();
            foreach (string subKey in versions)
            {
                string tiaKeyName = TIA_OPENNESS_REGKEY + FTiaVersion + @"\PublicAPI\" + subKey;
                RegistryKey tiaSubKey = Registry.LocalMachine.OpenSubKey(tiaKeyName);

                if (tiaSubKey != null)
                {
                    object tiaPath = tiaSubKey.GetValue("Siemens.Engineering");

                    if ((tiaPath != null) && File.Exists(Path.GetFullPath(tiaPath.ToString())))
                    {
                        // A subkey name not in four-part numeric form makes GetAsVersion throw out
                        // of this method.
                        uint keyVersion = GetAsVersion(subKey);
                        if (currentVersion < keyVersion)
                        {
                            result = tiaKeyName;
                            currentVersion = keyVersion;
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Stores the newest usable PublicAPI subkey for FTiaVersion in FTiaApiKey; when the
        /// version key is missing or no subkey qualifies it reports through SetExit and returns
        /// false so Main stops before any Siemens type is needed.
        /// </summary>
        private static bool CheckTIAOpenness()
        {
            RegistryKey tiaApiKey;
            tiaApiKey = Registry.LocalMachine.OpenSubKey(TIA_OPENNESS_REGKEY + FTiaVersion + TIA_PUBLIC_API);
            if (tiaApiKey == null)
            {
                Console.WriteLine("TIA openness V{0} is not installed.", FTiaVersion);
                SetExit(String.Format("VS_FAILED=TIA Openness V{0} is not installed", FTiaVersion));
                return false;
            }
            // Some times the registry key is empty, so find latest available.
            string[] versions;
            uint currentVersion = 0;

            versions = tiaApiKey.GetSubKeyNames();
            foreach (string subKey in versions)
            {
                string tiaKeyName = TIA_OPENNESS_REGKEY + FTiaVersion + @"\PublicAPI\" + subKey;
                RegistryKey tiaSubKey = Registry.LocalMachine.OpenSubKey(tiaKeyName);

                if (tiaSubKey != null)
                {
                    object tiaPath = tiaSubKey.GetValue("Siemens.Engineering");

                    // A registry entry whose assembly file no longer exists on disk is skipped, so
                    // a stale entry cannot be chosen.
                    if ((tiaPath != null) && File.Exists(Path.GetFullPath(tiaPath.ToString())))
                    {
                        uint keyVersion = GetAsVersion(subKey);
                        if (currentVersion < keyVersion)
                        {
                            FTiaApiKey = tiaKeyName;
                            currentVersion = keyVersion;
                        }
                    }
                }
            }
            // FTiaApiKey starts empty in argument mode, so still empty here means the loop
            // accepted no subkey.
            if (string.IsNullOrEmpty(FTiaApiKey))
            {
                Console.WriteLine("TIA openness V" + FTiaVersion + " public API assemblies not found.");
                SetExit(String.Format("VS_FAILED=TIA openness V{0} public API assemblies not found", FTiaVersion));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Prepares the export root: without /out it becomes &lt;temp&gt;\&lt;project name&gt;, it
        /// always gets a trailing backslash, and it is deleted with all contents and recreated
        /// empty. Example: project "C:\p\Line1.ap16" and no /out give "&lt;temp&gt;\Line1\". Any
        /// exception is reported through SetExit and returns false.
        /// </summary>
        private static bool SetExportPath()
        {
            try
            {
                if (string.IsNullOrEmpty(FExportPath))
                {
                    FExportPath = System.IO.Path.GetTempPath();
                    // GetTempPath normally ends with a separator already; the check only makes
                    // sure before combining.
                    if (!FExportPath.EndsWith("\\"))
                        FExportPath += "\\";
                    FExportPath = Path.Combine(FExportPath, Path.GetFileNameWithoutExtension(FProjectPath));
                }
                if (!FExportPath.EndsWith("\\"))
                    FExportPath += "\\";

                // The recursive delete removes everything in the target folder, including files
                // this program did not write.
                if (Directory.Exists(FExportPath))
                {
                    Directory.Delete(FExportPath, true);
                }
                Directory.CreateDirectory(FExportPath);
                // Registered only now, after CheckTIAOpenness has set FTiaApiKey, which the
                // handler reads on every call.
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(TiaResolver);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                SetExit("VS_FAILED=" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Called by the runtime when an assembly cannot be found. AArgs.Name is a display name
        /// such as "Siemens.Engineering, Version=..., Culture=neutral, PublicKeyToken=..."; the
        /// simple name before the first comma is looked up as a value under FTiaApiKey and the file
        /// it names is loaded. Returning null lets the load fail as it would without the handler.
        /// </summary>
        private static System.Reflection.Assembly TiaResolver(Object ASender, ResolveEventArgs AArgs)
        {
            int index;

            index = AArgs.Name.IndexOf(',');
            // A name with no comma is not a display name this lookup handles.
            if (index == -1)
                return null;

            if (string.IsNullOrEmpty(FTiaApiKey))
                return null;

            RegistryKey tiaKey = Registry.LocalMachine.OpenSubKey(FTiaApiKey);
            if (tiaKey == null)
                return null;

            String keyName = AArgs.Name.Substring(0, index);
            object keyValue = tiaKey.GetValue(keyName);
            if (keyValue == null)
                return null;

            string assemblyPath;
            assemblyPath = Path.GetFullPath(keyValue.ToString());
            if (File.Exists(assemblyPath))
                return System.Reflection.Assembly.LoadFrom(assemblyPath);
            Console.WriteLine("Assembly is not found: " + assemblyPath);
            return null;
        }
        /// <summary>
        /// Argument-mode worker: starts a portal without UI, opens FProjectPath, runs the chosen
        /// action, closes the project, reports through SetExit and disposes the portal. retval
        /// stays "VS_FAILED" if AProcessType matches neither branch.
        /// </summary>
        private static void RunTIAPortal(Int32 AProcessType)
        {
            FTiaPortal = null;

            Console.Write("Starting TIA Portal v{0} ... ", FTiaVersion);
            try
            {
                // A failure to start the portal has its exception message passed on as the failure
                // text.
                FTiaPortal = new TiaPortal(TiaPortalMode.WithoutUserInterface);
            }
            catch (Exception e)
            {
                Console.WriteLine(" Failed (exception)");
                Console.WriteLine(e.Message);
	            SetExit("VS_FAILED=" + e.Message);
                return;
            }
            Console.WriteLine("Ok");

            ProjectComposition projects = FTiaPortal.Projects;
            FileInfo projectfile = new FileInfo(FProjectPath);

            // Open TIA project
            Project project = null;
            Console.Write("Opening project '{0}' ... ", projectfile.FullName);
            string retval = "VS_FAILED";
            try
            {
                // Only the console gets the exception detail; the exit text for a failed open is
                // fixed.
                project = projects.Open(projectfile);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed");
                Console.WriteLine("Exception: " + e.Message);
                SetExit("VS_FAILED=Could not open the project");
                return;
            }
            Console.WriteLine("Ok");


            // Get user requested information from TIA project.
            if (AProcessType == TIA_GETDEVICENAME)
            {
                retval = GetDeviceNames(project);
            }
            else if ((AProcessType == TIA_EXPORTPROJECT) && !string.IsNullOrEmpty(FDeviceName))
            {
                retval = ExportDevice(project, FDeviceName);
            }
            
            // Close your TIA project
            project.Close();
            Console.WriteLine("Project is closed.");

            // System return
            SetExit(retval);

            // Dispose TIA Portal.
            if (FTiaPortal != null)
                FTiaPortal.Dispose();
        }
        /// <summary>
        /// Writes "device.xml" into FExportPath: a ROOT element with the project name, DEVICE
        /// elements for ungrouped devices first, then one GROUP element per user group, nested as
        /// in the project. Returns "VS_OK=" with the file path; the name is appended directly, so
        /// FExportPath must already end with a separator to land inside the folder.
        /// </summary>
        private static string GetDeviceNames(Project AProject)
        {
            if (AProject == null)
                return "VS_FAILED=Parameter 'Project' is null";

            XmlDocument document = new XmlDocument();
            XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            // DocumentElement is still null here, so InsertBefore with a null reference node
            // appends the declaration as the document's first child.
            document.InsertBefore(declaration, document.DocumentElement);

            XmlElement el = document.CreateElement(string.Empty, "ROOT", string.Empty);
            el.SetAttribute("project", AProject.Name);
            document.AppendChild(el);

            GetDeviceNames(AProject.Devices, el);
            foreach (DeviceUserGroup group in AProject.DeviceGroups)
                GetDeviceNames(group, el);

            document.Save(FExportPath + "device.xml");
            return "VS_OK=" + FExportPath + "device.xml";
        }
        /// <summary>
        /// For each device item that carries software: PLC software adds one DEVICE named by the
        /// PLC software with that item's type identifier; an HMI target adds a DEVICE named by the
        /// device with the first device item's type identifier. Items with neither are skipped.
        /// Example: a DEVICE element with type "plc" and text "PLC_1". These are the same names
        /// GetDeviceByName matches, so a listed name can be passed to an export.
        /// </summary>
        private static void GetDeviceNames(DeviceComposition Devices, XmlElement AParent)
        {
            XmlElement el;
            XmlText txt;
            SoftwareContainer container;

            foreach (Device device in Devices)
            {
                // Every item is checked, so one device can contribute several DEVICE entries.
                foreach (DeviceItem item in device.DeviceItems)
                {
                    container = item.GetService<SoftwareContainer>();
                    if (container == null)
                        continue;

                    PlcSoftware plc = container.Software as PlcSoftware;
                    if (plc != null)
                    {
                        el = AParent.OwnerDocument.CreateElement(string.Empty, "DEVICE", string.Empty);
                        txt = AParent.OwnerDocument.CreateTextNode(plc.Name);
                        el.SetAttribute("type", "plc");
                        el.SetAttribute("id", item.TypeIdentifier);
                        el.AppendChild(txt);
                        AParent.AppendChild(el);
                    }
                    else if (container.Software is HmiTarget)
                    {
                        el = AParent.OwnerDocument.CreateElement(string.Empty, "DEVICE", string.Empty);
                        txt = AParent.OwnerDocument.CreateTextNode(device.Name);
                        el.SetAttribute("type", "hmi");
                        el.SetAttribute("id", device.DeviceItems[0].TypeIdentifier);
                        el.AppendChild(txt);
                        AParent.AppendChild(el);
                    }
                }
            }
        }
        /// <summary>
        /// The GROUP element is appended before recursion, so devices and subgroups of this group
        /// nest inside it.
        /// </summary>
        private static void GetDeviceNames(DeviceUserGroup ADeviceGroup, XmlElement ARoot)
        {
            XmlElement el = ARoot.OwnerDocument.CreateElement(string.Empty, "GROUP", string.Empty);
            el.SetAttribute("name", ADeviceGroup.Name);
            ARoot.AppendChild(el);

            GetDeviceNames(ADeviceGroup.Devices, el);
            foreach (DeviceUserGroup group in ADeviceGroup.Groups)
                GetDeviceNames(group, el);
        }
        /// <summary>
        /// First device item whose software container holds PLC software, or null when none does.
        /// </summary>
        private static PlcSoftware GetPlcDevice(Device ADevice)
        {
            SoftwareContainer container;
            foreach (DeviceItem item in ADevice.DeviceItems)
            {
                container = item.GetService<SoftwareContainer>();
                if (container == null)
                    continue;

                PlcSoftware plc = container.Software as PlcSoftware;
                if (plc != null)
                    return plc;
            }
            return null;
        }
        /// <summary>
        /// First device item whose software container holds an HMI target, or null; both export
        /// paths use it to reject non-HMI devices.
        /// </summary>
        private static HmiTarget GetHmiDevice(Device ADevice)
        {
            SoftwareContainer container;
            foreach (DeviceItem item in ADevice.DeviceItems)
            {
                container = item.GetService<SoftwareContainer>();
                if (container == null)
                    continue;

                HmiTarget hmi = container.Software as HmiTarget;
                if (hmi != null)
                    return hmi;
            }
            return null;
        }
        /// <summary>
        /// Argument-mode export: finds the device by name across ungrouped devices and all groups,
        /// requires an HMI target on it, then delegates; each failure returns a "VS_FAILED=" text
        /// instead of throwing.
        /// </summary>
        private static string ExportDevice(Project AProject, string ADeviceName)
        {
            if (AProject == null)
                return "VS_FAILED=Parameter 'Project' is null";

            if (string.IsNullOrEmpty(ADeviceName))
                return "VS_FAILED=Parameter 'DeviceName' is empty";

            Device device = GetDeviceByName(AProject, ADeviceName);
            if (device == null)
            {
                Console.WriteLine("Device '{0}' is not found", ADeviceName);
                return string.Format("VS_FAILED=Device '{0}' is not found", ADeviceName);
            }

            HmiTarget hmi = GetHmiDevice(device);
            if (hmi == null)
            {
                Console.WriteLine("Device '{0}' is not HMI device", ADeviceName);
                return string.Format("VS_FAILED=Device '{0}' is not HMI device", ADeviceName);
            }

            return ExportHmiDevice(AProject, hmi, ADeviceName);
        }
        /// <summary>
        /// Ungrouped devices are searched first, then groups depth-first in project order; the
        /// first match wins, so with duplicate names the earlier device in that order is used.
        /// </summary>
        private static Device GetDeviceByName(Project AProject, string AName)
        {
            if (AProject == null)
                return null;

            Device device = GetDeviceByName(AProject.Devices, AName);
            if (device != null)
                return device;

            foreach (DeviceUserGroup group in AProject.DeviceGroups)
            {
                device = GetDeviceByName(group, AName);
                if (device != null)
                    return device;
            }
            return null;
        }
        /// <summary>
        /// A PLC is matched by its software name and an HMI by its device name, the same names
        /// GetDeviceNames writes. A device whose PLC software is named AName is returned even
        /// without an HMI target; the caller then rejects it.
        /// </summary>
        private static Device GetDeviceByName(DeviceComposition Devices, string AName)
        {
            SoftwareContainer container;
            foreach (Device device in Devices)
            {
                foreach (DeviceItem item in device.DeviceItems)
                {
                    container = item.GetService<SoftwareContainer>();
                    if (container == null)
                        continue;

                    PlcSoftware plc = container.Software as PlcSoftware;
                    if ((plc != null) && (plc.Name == AName))
                        return device;
                    else if ((container.Software is HmiTarget) && (device.Name == AName))
                        return device;
                }
            }
            return null;
        }
        private static Device GetDeviceByName(DeviceUserGroup ADeviceGroup, string AName)
        {
            Device device = GetDeviceByName(ADeviceGroup.Devices, AName);
            if (device != null)
                return device;

            foreach (DeviceUserGroup group in ADeviceGroup.Groups)
            {
                device = GetDeviceByName(group, AName);
                if (device != null)
                    return device;
            }
            return null;
        }
        /// <summary>
        /// Points FExportPath at a subfolder named after the device, runs every export step, some
        /// of which add further subfolders, then restores the previous path before returning the
        /// success text, e.g. "VS_OK=&lt;temp&gt;\Line1\HMI_1\". An exception from any step ends
        /// the export with "VS_FAILED=" and its message, and later steps do not run.
        /// </summary>
        private static string ExportHmiDevice(Project AProject, HmiTarget ADevice, string AName)
        {
            if (ADevice == null)
                return "VS_FAILED=Parameter 'ADevice' is null";

            Console.WriteLine("Exporting device '{0}':", AName);

            string path = FExportPath;
            // FExportPath already ends with a backslash, so Combine adds none; the result has no
            // trailing separator, which is why the steps and the return text append "\".
            FExportPath = Path.Combine(FExportPath, AName);
            try
            {
                Directory.CreateDirectory(FExportPath);
                // Projects languages
                ExportLanguages(AProject);

                // HMI screens
                ExportScreens(ADevice);
                ExportTemplateScreens(ADevice);

                // Text and image lists
                ExportTextListResource(ADevice);
                ExportImageListResource(ADevice);

                // Tags
                ExportTags(ADevice);

                // Images
                ExportAllImageResource(AProject);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                return "VS_FAILED=" + e.Message;
            }

            string retval = "VS_OK=" + FExportPath + @"\";
            FExportPath = path;
            return retval;
        }
        /// <summary>
        /// Writes "languages.xml": the reference language's culture name on the root, e.g. "en-US",
        /// and one LANGUAGE element per active language. In verbose mode the header line is ended
        /// at once and no "Ok" follows.
        /// </summary>
        private static void ExportLanguages(Project AProject)
        {
            if (AProject == null)
                return;

            // Write languages to disk.
            Console.Write("Exporting languages ... ");
            if (FVerbose)
                Console.WriteLine();

            XmlDocument document = new XmlDocument();
            XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.InsertBefore(declaration, document.DocumentElement);

            XmlElement el = document.CreateElement(string.Empty, "LANGUAGES", string.Empty);
            document.AppendChild(el);
            el.SetAttribute("reference", AProject.LanguageSettings.ReferenceLanguage.Culture.Name);

            foreach (Language lang in AProject.LanguageSettings.ActiveLanguages)
            {
                XmlElement langEl = el.OwnerDocument.CreateElement(string.Empty, "LANGUAGE", string.Empty);
                langEl.SetAttribute("name", lang.Culture.Name);
                el.AppendChild(langEl);
            }

            if (!FVerbose)
                Console.WriteLine("Ok");
            document.Save(FExportPath + @"\languages.xml");
        }
        /// <summary>
        /// Exports each screen to its own file in the current folder and writes the index
        /// "screens.xml" next to them; screens from all nested user folders end up in the one flat
        /// SCREENS list.
        /// </summary>
        private static void ExportScreens(HmiTarget ATarget)
        {
            if (ATarget == null)
                return;

            // Write screens to disk.
            Console.Write("Exporting screens ... ");
            if (FVerbose)
                Console.WriteLine();

            XmlDocument document = new XmlDocument();
            XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.InsertBefore(declaration, document.DocumentElement);

            XmlElement el = document.CreateElement(string.Empty, "SCREENS", string.Empty);
            document.AppendChild(el);

            ExportScreen(ATarget.ScreenFolder.Screens, el);
            foreach (ScreenUserFolder folder in ATarget.ScreenFolder.Folders)
                ExportScreenUserFolder(folder, el);
            if (!FVerbose)
                Console.WriteLine("Ok");
            document.Save(FExportPath + @"\screens.xml");
        }
        /// <summary>
        /// The file name is the screen name's string hash as eight hex digits, e.g. a hash of -1
        /// formats as "FFFFFFFF"; names are paired with files only in the index, so readers look
        /// them up there. The export flags ask for default values and read-only attributes in the
        /// written XML.
        /// </summary>
        private static void ExportScreen(ScreenComposition AScreens, XmlElement AParent)
        {
            foreach (Screen screen in AScreens)
            {
                string filename = String.Format(@"{0:X8}.xml", screen.Name.GetHashCode());
                FileInfo fi = new FileInfo(Path.Combine(FExportPath, filename));
                if (FVerbose)
                    Console.WriteLine("Exporting screen '{0}' => {1}", screen.Name, filename);
                screen.Export(fi, ExportOptions.WithDefaults|ExportOptions.WithReadOnly);

                XmlElement el = AParent.OwnerDocument.CreateElement(string.Empty, "SCREEN", string.Empty);
                el.SetAttribute("name", screen.Name);
                el.SetAttribute("path", filename);
                AParent.AppendChild(el);
            }
        }
        /// <summary>
        /// Recurses through nested folders, adding every screen to the same parent element.
        /// </summary>
        private static void ExportScreenUserFolder(ScreenUserFolder AFolder, XmlElement AParent)
        {
            ExportScreen(AFolder.Screens, AParent);
            foreach (ScreenUserFolder folder in AFolder.Folders)
                ExportScreenUserFolder(folder, AParent);
        }
        /// <summary>
        /// Same scheme as ExportScreens in a "Templates" subfolder with the index "templates.xml";
        /// FExportPath is moved to the subfolder so ExportTemplateScreen writes there, then
        /// restored.
        /// </summary>
        private static void ExportTemplateScreens(HmiTarget ATarget)
        {
            if (ATarget == null)
                return;

            // Write screens to disk.
            Console.Write("Exporting template screens ... ");
            if (FVerbose)
                Console.WriteLine();

            string path = FExportPath;
            FExportPath = Path.Combine(FExportPath, "Templates");
            Directory.CreateDirectory(FExportPath);

            XmlDocument document = new XmlDocument();
            XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.InsertBefore(declaration, document.DocumentElement);

            XmlElement el = document.CreateElement(string.Empty, "SCREENS", string.Empty);
            document.AppendChild(el);

            ExportTemplateScreen(ATarget.ScreenTemplateFolder.ScreenTemplates, el);
            foreach (ScreenTemplateUserFolder folder in ATarget.ScreenTemplateFolder.Folders)
                ExportTemplateScreenUserFolder(folder, el);
            if (!FVerbose)
                Console.WriteLine("Ok");
            document.Save(FExportPath + @"\templates.xml");
            FExportPath = path;
        }
        /// <summary>
        /// Template files use the same hashed naming as screens, so the index is needed to find a
        /// template by name.
        /// </summary>
        private static void ExportTemplateScreen(ScreenTemplateComposition ATemplates, XmlElement AParent)
        {
            foreach (ScreenTemplate template in ATemplates)
            {
                string filename = String.Format(@"{0:X8}.xml", template.Name.GetHashCode());
                FileInfo fi = new FileInfo(Path.Combine(FExportPath, filename));
                if (FVerbose)
                    Console.WriteLine("Exporting template screen '{0}' => {1}", template.Name, filename);
                template.Export(fi, ExportOptions.WithDefaults|ExportOptions.WithReadOnly);

                XmlElement el = AParent.OwnerDocument.CreateElement(string.Empty, "SCREEN", string.Empty);
                el.SetAttribute("name", template.Name);
                el.SetAttribute("path", filename);
                AParent.AppendChild(el);
            }
        }
        private static void ExportTemplateScreenUserFolder(ScreenTemplateUserFolder AFolder, XmlElement AParent)
        {
            ExportTemplateScreen(AFolder.ScreenTemplates, AParent);
            foreach (ScreenTemplateUserFolder folder in AFolder.Folders)
                ExportTemplateScreenUserFolder(folder, AParent);
        }
        /// <summary>
        /// One hashed file per entry of ATarget.TextLists in a "TextLists" subfolder, indexed by
        /// "textlists.xml"; FExportPath is moved there for the duration and restored.
        /// </summary>
        private static void ExportTextListResource(HmiTarget ATarget)
        {
            if (ATarget == null)
                return;

            Console.Write("Exporting text list resources ... ");
            if (FVerbose)
                Console.WriteLine();

            string path = FExportPath;
            FExportPath = Path.Combine(FExportPath, "TextLists");
            Directory.CreateDirectory(FExportPath);

            XmlDocument document = new XmlDocument();
            XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.InsertBefore(declaration, document.DocumentElement);

            XmlElement el = document.CreateElement(string.Empty, "TEXTLISTS", string.Empty);
            document.AppendChild(el);

            foreach (TextList textList in ATarget.TextLists)
            {
                string filename = String.Format(@"{0:X8}.xml", textList.Name.GetHashCode());
                FileInfo fi = new FileInfo(Path.Combine(FExportPath, filename));
                if (FVerbose)
                    Console.WriteLine("Exporting text list '{0}' => {1}", textList.Name, filename);
                textList.Export(fi, ExportOptions.WithDefaults|ExportOptions.WithReadOnly);

                XmlElement textEl = el.OwnerDocument.CreateElement(string.Empty, "TEXTLIST", string.Empty);
                textEl.SetAttribute("name", textList.Name);
                textEl.SetAttribute("path", filename);
                el.AppendChild(textEl);
            }
            if (!FVerbose)
                Console.WriteLine("Ok");
            document.Save(FExportPath + @"\textlists.xml");
            FExportPath = path;
        }
        /// <summary>
        /// Same layout for the target's graphic lists in an "ImageLists" subfolder, indexed by
        /// "imagelists.xml".
        /// </summary>
        private static void ExportImageListResource(HmiTarget ATarget)
        {
            if (ATarget == null)
                return;

            Console.Write("Exporting image list resources ... ");
            if (FVerbose)
                Console.WriteLine();

            string path = FExportPath;
            FExportPath = Path.Combine(FExportPath, "ImageLists");
            Directory.CreateDirectory(FExportPath);

            XmlDocument document = new XmlDocument();
            XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.InsertBefore(declaration, document.DocumentElement);

            XmlElement el = document.CreateElement(string.Empty, "IMAGELISTS", string.Empty);
            document.AppendChild(el);

            foreach (GraphicList imageList in ATarget.GraphicLists)
            {
                string filename = String.Format(@"{0:X8}.xml", imageList.Name.GetHashCode());
                FileInfo fi = new FileInfo(Path.Combine(FExportPath, filename));
                if (FVerbose)
                    Console.WriteLine("Exporting image list '{0}' => {1}", imageList.Name, filename);
                imageList.Export(fi, ExportOptions.WithDefaults|ExportOptions.WithReadOnly);

                XmlElement imgEl = el.OwnerDocument.CreateElement(string.Empty, "IMAGELIST", string.Empty);
                imgEl.SetAttribute("name", imageList.Name);
                imgEl.SetAttribute("path", filename);
                el.AppendChild(imgEl);
            }
            if (!FVerbose)
                Console.WriteLine("Ok");
            document.Save(FExportPath + @"\imagelists.xml");
            FExportPath = path;
        }
        /// <summary>
        /// Tag tables go to a "Variables" subfolder indexed by "tables.xml"; tables of the root tag
        /// folder and of its direct user folders share one VAR_TABLES list, and folders below those
        /// are not visited here.
        /// </summary>
        private static void ExportTags(HmiTarget ATarget)
        {
            if (ATarget == null)
                return;

            Console.Write("Exporting variables ... ");
            if (FVerbose)
                Console.WriteLine();

            string path = FExportPath;
            FExportPath = Path.Combine(FExportPath, "Variables");
            Directory.CreateDirectory(FExportPath);

            XmlDocument document = new XmlDocument();
            XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.InsertBefore(declaration, document.DocumentElement);

            XmlElement el = document.CreateElement(string.Empty, "VAR_TABLES", string.Empty);
            document.AppendChild(el);

            ExportTagTables(ATarget.TagFolder.TagTables, el);
            foreach (TagUserFolder folder in ATarget.TagFolder.Folders)
                ExportTagTables(folder.TagTables, el);
            if (!FVerbose)
                Console.WriteLine("Ok");
            document.Save(FExportPath + @"\tables.xml");
            FExportPath = path;
        }
        /// <summary>
        /// Writes each table under a hashed file name into the current FExportPath and adds its
        /// index entry to AParent.
        /// </summary>
        private static void ExportTagTables(TagTableComposition ATables, XmlElement AParent)
        {
            foreach (TagTable table in ATables)
            {
                string filename = String.Format(@"{0:X8}.xml", table.Name.GetHashCode());
                FileInfo fi = new FileInfo(Path.Combine(FExportPath, filename));
                if (FVerbose)
                    Console.WriteLine("Exporting tag table '{0}' => {1}", table.Name, filename);
                table.Export(fi, ExportOptions.WithDefaults|ExportOptions.WithReadOnly);

                XmlElement el = AParent.OwnerDocument.CreateElement(string.Empty, "VAR_TABLE", string.Empty);
                el.SetAttribute("name", table.Name);
                el.SetAttribute("path", filename);
                AParent.AppendChild(el);
            }
        }
        /// <summary>
        /// Exports the project-wide graphics collection, not just this device's, into an "Images"
        /// subfolder indexed by "images.xml". It uses a local path instead of moving FExportPath,
        /// writes no per-image lines, and prints "Ok" whether or not verbose is on.
        /// </summary>
        private static void ExportAllImageResource(Project AProject)
        {
            if (AProject == null)
                return;

            Console.Write("Exporting image resources ... ");
            string path = Path.Combine(FExportPath, "Images");
            Directory.CreateDirectory(path);

            XmlDocument document = new XmlDocument();
            XmlDeclaration declaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.InsertBefore(declaration, document.DocumentElement);

            XmlElement el = document.CreateElement(string.Empty, "IMAGES", string.Empty);
            document.AppendChild(el);

            foreach (MultiLingualGraphic image in AProject.Graphics)
            {
                string filename = String.Format(@"{0:X8}.xml", image.Name.GetHashCode());
                FileInfo fi = new FileInfo(Path.Combine(path, filename));
                image.Export(fi, ExportOptions.WithDefaults|ExportOptions.WithReadOnly);

                XmlElement imgEl = el.OwnerDocument.CreateElement(string.Empty, "IMAGE", string.Empty);
                imgEl.SetAttribute("name", image.Name);
                imgEl.SetAttribute("path", filename);
                el.AppendChild(imgEl);
            }
            Console.WriteLine("Ok");
            document.Save(path + @"\images.xml");
        }
        /// <summary>
        /// Console mode: reads one command per line and answers most with one "VS_OK=..." or
        /// "VS_FAILED=..." line on stdout, reusing the open portal and project between commands.
        /// Commands match case-insensitively, most by prefix. Example session: "project
        /// C:\p\Line1.ap16", "output C:\out", "browse", "export HMI_1", "exit".
        /// </summary>
        private static void ConsoleInput()
        {
            // CheckTIAOpenness and SetExportPath do not run in this mode, so the resolver is
            // registered here; it resolves nothing until a "project" command sets FTiaApiKey.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(TiaResolver);
            
            while (true)
            {
                string input = Console.ReadLine().Trim();

                if (input.Equals("exit", StringComparison.OrdinalIgnoreCase))
                {
                    // FTiaApiKey is non-empty only after a successful "project" command, the only
                    // state in which a portal may have been started.
                    if (string.IsNullOrEmpty(FTiaApiKey) == false) CloseTiaProject(string.Empty);
                    if (string.IsNullOrEmpty(FTiaApiKey) == false) CloseTiaPortal(string.Empty);
                    break;
                }
                else if (input.StartsWith("project", StringComparison.OrdinalIgnoreCase))
                {
                    // Removes the seven-character keyword, then surrounding spaces and quotes, so
                    // both `project C:\p\x.ap16` and `project "C:\p\x.ap16"` work.
                    FProjectPath = input.Remove(0, 7).Trim(new char[] { ' ', '\"' });
                    // The open project is closed only if it is not this path. CloseTiaPortal
                    // compares the new version with FTiaVersion, which still holds the previous
                    // one here, so a portal of the same version is kept and one of another version
                    // is disposed.
                    if (string.IsNullOrEmpty(FTiaApiKey) == false) CloseTiaProject(FProjectPath);
                    string version = GetTiaVersion(FProjectPath);
                    if (string.IsNullOrEmpty(FTiaApiKey) == false) CloseTiaPortal(version);

                    if (string.IsNullOrEmpty(version))
                    {
                        Console.WriteLine("VS_FAILED=Unknown project file");
                        FProjectPath = string.Empty;
                        FTiaVersion = string.Empty;
                    }
                    else
                    {
                        // FTiaVersion is assigned before GetTiaAssemblyKey because that method
                        // builds its subkey paths from FTiaVersion.
                        FTiaVersion = version;
                        FTiaApiKey = GetTiaAssemblyKey(FTiaVersion);
                        if (string.IsNullOrEmpty(FTiaApiKey))
                            Console.WriteLine("VS_FAILED=TIA openness V{0} is not installed.", FTiaVersion);
                        else
                            Console.WriteLine("VS_OK=Ok");
                    }
                }
                else if (input.Equals("browse", StringComparison.OrdinalIgnoreCase))
                {
                    // Checks run in order: a project was assigned, its version is known, an
                    // Openness install was found.
                    if (string.IsNullOrEmpty(FProjectPath))
                        Console.WriteLine("VS_FAILED=Project is not assigned");
                    else if (string.IsNullOrEmpty(FTiaVersion))
                        Console.WriteLine("VS_FAILED=Unknown project file");
                    else if (string.IsNullOrEmpty(FTiaApiKey))
                        Console.WriteLine("VS_FAILED=TIA openness V{0} is not installed.", FTiaVersion);
                    else
                        BrowseProject(FProjectPath);
                }
                else if (input.StartsWith("output", StringComparison.OrdinalIgnoreCase))
                {
                    // Stored as typed; CreateExportFolder adds the trailing backslash at export
                    // time, while "browse" uses the value unchanged.
                    FExportPath = input.Remove(0, 6).Trim();
                    Console.WriteLine("VS_OK=Ok");
                }
                else if (input.StartsWith("export", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(FProjectPath))
                        Console.WriteLine("VS_FAILED=Project is not assigned");
                    else if (string.IsNullOrEmpty(FTiaVersion))
                        Console.WriteLine("VS_FAILED=Unknown project file");
                    else if (string.IsNullOrEmpty(FTiaApiKey))
                        Console.WriteLine("VS_FAILED=TIA openness V{0} is not installed.", FTiaVersion);
                    else
                    {
                        // The text after the keyword is the device name, e.g. "export HMI_1" gives
                        // "HMI_1"; it is read only after the project checks pass.
                        FDeviceName = input.Remove(0, 6).Trim();
                        if (string.IsNullOrEmpty(FDeviceName))
                            Console.WriteLine("VS_FAILED=Device name is not given");
                        else
                            ExportDevice(FDeviceName);
                    }
                }
                else if (input.StartsWith("verbose", StringComparison.OrdinalIgnoreCase))
                {
                    // Anything other than "on" or "off" leaves the setting unchanged; this command
                    // writes no reply line.
                    input = input.Remove(0, 7).Trim();
                    if (input.Equals("on", StringComparison.OrdinalIgnoreCase))
                        FVerbose = true;
                    else if (input.Equals("off", StringComparison.OrdinalIgnoreCase))
                        FVerbose = false;
                }
                else
                {
                    // Any unrecognised line still gets exactly one reply.
                    Console.WriteLine("VS_FAILED=unknown command");
                }
            }
        }
        /// <summary>
        /// Progress text goes to stdout only in verbose mode; console-mode callers otherwise see
        /// mainly the VS_ reply lines.
        /// </summary>
        private static void SetInfoText(string text)
        {
            if (FVerbose)
                Console.Write(text);
        }
        private static void SetInfoLine(string text)
        {
            if (FVerbose)
                Console.WriteLine(text);
        }
        /// <summary>
        /// Closes the open project unless its full path equals path case-insensitively; an empty
        /// path closes it unconditionally. Exceptions are swallowed, and if Close throws,
        /// FTiaProject keeps its old value.
        /// </summary>
        private static void CloseTiaProject(string path)
        {
            try
            {
                if (FTiaProject != null)
                {
                    if ((string.IsNullOrEmpty(path) == true) || (FTiaProject.Path.FullName.Equals(path, StringComparison.OrdinalIgnoreCase) == false))
                    {
                        FTiaProject.Close();
                        FTiaProject = null;
                    }
                }
            }
            catch
            {
                // Ignore exceptions
            }
        }
        /// <summary>
        /// Disposes the portal when version is empty or differs from FTiaVersion, so a request for
        /// the running version keeps it. Exceptions are swallowed.
        /// </summary>
        private static void CloseTiaPortal(string version)
        {
            try
            {
                if (FTiaPortal != null)
                {
                    if ((string.IsNullOrEmpty(version) == true) || (version != FTiaVersion))
                    {
                        FTiaPortal.Dispose();
                        FTiaPortal = null;
                    }
                }
            }
            catch
            {
                // Ignore exceptions
            }
        }
        /// <summary>
        /// Starts a portal only when none is running and a version is given; on failure FTiaPortal
        /// stays null, which callers test, and the message appears only in verbose mode.
        /// </summary>
        private static void OpenTiaPortal(string version)
        {
            if ((FTiaPortal == null) && (string.IsNullOrEmpty(version) == false))
            {
                SetInfoText(string.Format("Starting TIA Portal v{0} ... ", version));
                try
                {
                    FTiaPortal = new TiaPortal(TiaPortalMode.WithoutUserInterface);
                    SetInfoLine("Ok");
                }
                catch (Exception e)
                {
                    SetInfoLine("Failed (exception) " + e.Message);
                    FTiaPortal = null;
                }
            }
        }
        /// <summary>
        /// Needs a running portal. CloseTiaProject keeps the open project when it is the same path,
        /// so a repeated command reuses it; otherwise the new project is opened, and a failure
        /// leaves FTiaProject null.
        /// </summary>
        private static void OpenTiaProject(string path)
        {
            if ((FTiaPortal == null) || string.IsNullOrEmpty(path))
                return;
            CloseTiaProject(path);

            if (FTiaProject == null)
            {
                FileInfo projectfile = new FileInfo(path);

                SetInfoText(string.Format("Opening project '{0}' ... ", projectfile.FullName));
                try
                {
                    FTiaProject = FTiaPortal.Projects.Open(projectfile);
                    SetInfoLine("Ok");
                }
                catch (Exception e)
                {
                    SetInfoLine("Failed (exception) " + e.Message);
                    FTiaProject = null;
                }
            }
        }
        /// <summary>
        /// Starts the portal and opens the project on demand, then prints GetDeviceNames'
        /// "VS_OK=..." text as the reply. "device.xml" goes to FExportPath as it stands, without
        /// CreateExportFolder.
        /// </summary>
        private static void BrowseProject(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            OpenTiaPortal(FTiaVersion);
            if (FTiaPortal == null)
            {
                Console.WriteLine("VS_FAILED=Could not start TIA Portal V{0}", FTiaVersion);
                return;
            }

            OpenTiaProject(path);
            if (FTiaProject == null)
            {
                Console.WriteLine("VS_FAILED=Could not open TIA project");
                return;
            }

            Console.WriteLine(GetDeviceNames(FTiaProject));
        }
        /// <summary>
        /// Console-mode counterpart of SetExportPath with the same default folder and trailing
        /// backslash, but an existing folder is emptied in place, its files and subfolders deleted,
        /// instead of being removed and recreated. Any exception returns false.
        /// </summary>
        private static bool CreateExportFolder()
        {
            try
            {
                if (string.IsNullOrEmpty(FExportPath))
                {
                    FExportPath = System.IO.Path.GetTempPath();
                    if (!FExportPath.EndsWith("\\"))
                        FExportPath += "\\";
                    FExportPath = Path.Combine(FExportPath, Path.GetFileNameWithoutExtension(FProjectPath));
                }
                if (!FExportPath.EndsWith("\\"))
                    FExportPath += "\\";

                // Emptying instead of deleting leaves the folder itself in place for the next
                // export.
                if (Directory.Exists(FExportPath))
                {
                    DirectoryInfo di = new DirectoryInfo(FExportPath);
                    foreach (FileInfo fi in di.GetFiles())
                        fi.Delete();
                    foreach (DirectoryInfo dix in di.GetDirectories())
                        dix.Delete(true);
                }
                else
                    Directory.CreateDirectory(FExportPath);

                return true;
            }
            catch
            {
                // Ignore. Caller can't do anything for this anyway.
                return false;
            }
        }
        /// <summary>
        /// Console-mode export with the same steps and folder layout as ExportHmiDevice, but
        /// replies are printed and the reused FTiaProject is the source. Order: portal, project,
        /// clear export folder, find device, check HMI; the folder is cleared before the lookup, so
        /// an unknown device name still empties it.
        /// </summary>
        private static void ExportDevice(string devname)
        {
            if (string.IsNullOrEmpty(devname))
                return;

            OpenTiaPortal(FTiaVersion);
            if (FTiaPortal == null)
            {
                Console.WriteLine("VS_FAILED=Could not start TIA Portal V{0}", FTiaVersion);
                return;
            }

            OpenTiaProject(FProjectPath);
            if (FTiaProject == null)
            {
                Console.WriteLine("VS_FAILED=Could not open TIA project");
                return;
            }
            if (CreateExportFolder() == false)
            {
                Console.WriteLine("VS_FAILED=Could not create output folder");
                return;
            }

            Device device = GetDeviceByName(FTiaProject, devname);
            if (device == null)
            {
                Console.WriteLine("VS_FAILED=Device '{0}' is not found", devname);
                return;
            }

            HmiTarget hmi = GetHmiDevice(device);
            if (hmi == null)
            {
                Console.WriteLine("VS_FAILED=Device '{0}' is not HMI device", devname);
                return;
            }

            // We have a valid HMI
            SetInfoText(string.Format("Exporting device '{0}':", devname));

            // The root is saved so every console export starts from the same folder instead of
            // nesting into the previous device's.
            string path = FExportPath;
            FExportPath = Path.Combine(FExportPath, devname);
            try
            {
                Directory.CreateDirectory(FExportPath);
                // Projects languages
                ExportLanguages(FTiaProject);

                // HMI screens
                ExportScreens(hmi);
                ExportTemplateScreens(hmi);

                // Text and image lists
                ExportTextListResource(hmi);
                ExportImageListResource(hmi);

                // Tags
                ExportTags(hmi);

                // Images
                ExportAllImageResource(FTiaProject);
                
                // Printed only after all steps succeed, e.g. "VS_OK=C:\out\HMI_1\".
                Console.WriteLine("VS_OK=" + FExportPath + @"\");
            }
            catch (Exception e)
            {
                Console.WriteLine("VS_FAILED=Exception: " + e.Message);
            }
            // Restored after success and after failure alike.
            FExportPath = path;
        }
        /// <summary>
        /// Win32 console calls used only to change the input mode of stdin.
        /// </summary>
        private static class NativeFunctions
        {
            // STD_INPUT_HANDLE (DWORD): -10 is the standard input device.
            private const int STD_INPUT_HANDLE = -10;
            // STD_OUTPUT_HANDLE (DWORD): -11 is the standard output device.
            private const int STD_OUTPUT_HANDLE = -11;
            // STD_ERROR_HANDLE (DWORD): -12 is the standard error device.
            private const int STD_ERROR_HANDLE = -12;
            /// <summary>
            /// The value GetStdHandle returns when it fails.
            /// </summary>
            private static readonly IntPtr InvalidHandle = new IntPtr(-1);


            /// <summary>
            /// SetLastError makes the Win32 error code of a failed call available through
            /// Marshal.GetLastWin32Error.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr GetStdHandle(int nStdHandle);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

            /// <summary>
            /// Reads the stdin console mode and returns quietly when there is no handle or
            /// GetConsoleMode fails, as happens when input is not a console. Clears the quick edit
            /// and insert bits and sets the extended flags bit, which Windows needs for a quick
            /// edit change to apply; other bits are kept. Example: mode 0xE7 becomes 0x87 after
            /// clearing 0x60, and stays 0x87 after setting 0x80.
            /// </summary>
            public static void DisableQuickEdit()
            {
                var hInput = GetStdHandle(STD_INPUT_HANDLE);
                if (hInput == InvalidHandle)
                    return;

                uint mode;
                if (!GetConsoleMode(hInput, out mode))
                    return;

                mode &= ~(uint)(ConsoleMode.ENABLE_QUICK_EDIT_MODE | ConsoleMode.ENABLE_INSERT_MODE);
                mode |= (uint)ConsoleMode.ENABLE_EXTENDED_FLAGS;

                SetConsoleMode(hInput, mode);
            }

            /// <summary>
            /// Represents the <a href="http://msdn.microsoft.com/en-us/library/windows/desktop/ms686033(v=vs.85).aspx">console mode</a>.
            /// </summary>
            /// <remarks>
            /// The constants are written in hexadecimal.
            /// </remarks>
            public enum ConsoleMode : uint
            {
                /// <summary>
                /// Input-buffer flags; only ENABLE_QUICK_EDIT_MODE, ENABLE_INSERT_MODE and
                /// ENABLE_EXTENDED_FLAGS are used here.
                /// </summary>
                ENABLE_ECHO_INPUT = 0x4,
                ENABLE_EXTENDED_FLAGS = 0x80,
                ENABLE_INSERT_MODE = 0x20,
                ENABLE_LINE_INPUT = 0x2,
                ENABLE_MOUSE_INPUT = 0x10,
                ENABLE_PROCESSED_INPUT = 0x1,
                ENABLE_QUICK_EDIT_MODE = 0x40,
                ENABLE_WINDOW_INPUT = 0x8,
                ENABLE_VIRTUAL_TERMINAL_INPUT = 0x0200,
                /// <summary>
                /// Output-buffer flags start here and reuse the input values, since each set
                /// applies to a different kind of handle.
                /// </summary>
                ENABLE_PROCESSED_OUTPUT = 0x1,
                ENABLE_WRAP_AT_EOL_OUTPUT = 0x2,
                ENABLE_VIRTUAL_TERMINAL_PROCESSING = 0x4,
                DISABLE_NEWLINE_AUTO_RETURN = 0x8,
                ENABLE_LVB_GRID_WORLDWIDE = 0x10
            }
        }
    }
}
