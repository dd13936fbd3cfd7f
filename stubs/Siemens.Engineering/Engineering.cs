// Stand-in for TIA Portal Openness (Siemens.Engineering); TIA Portal is not on these machines.
// A project is an XML file that mirrors the object tree: each element is named after its type,
// and anything inside an object's element is that object's content.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Siemens.Engineering.HW;
using Siemens.Engineering.Hmi.Globalization;

namespace Siemens.Engineering
{
    public enum TiaPortalMode
    {
        WithoutUserInterface
    }

    // The stand-in has no default or read-only values to leave out, so Export writes all.
    [Flags]
    public enum ExportOptions
    {
        WithDefaults = 1,
        WithReadOnly = 2
    }

    public class TiaPortal : IDisposable
    {
        public TiaPortal(TiaPortalMode AMode)
        {
            Projects = new ProjectComposition();
        }

        public ProjectComposition Projects { get; private set; }

        public void Dispose()
        {
            // No engineering system runs behind the stand-in.
        }
    }

    public class ProjectComposition
    {
        internal ProjectComposition()
        {
        }

        public Project Open(FileInfo APath)
        {
            XmlDocument document = new XmlDocument();
            document.Load(APath.FullName);
            if (document.DocumentElement.Name != "Project")
                throw new InvalidDataException(string.Format("'{0}' is not a TIA Portal project", APath.FullName));
            return new Project(document.DocumentElement, APath);
        }
    }

    // An object of the project: the element that holds it.
    public class EngineeringObject
    {
        internal readonly XmlElement FElement;

        internal EngineeringObject(XmlElement AElement)
        {
            FElement = AElement;
        }

        public string Name { get { return FElement.GetAttribute("Name"); } }
    }

    public class ExportableObject : EngineeringObject
    {
        internal ExportableObject(XmlElement AElement) : base(AElement)
        {
        }

        // Writes the object's element, with all that it holds, as a new document.
        public void Export(FileInfo APath, ExportOptions AOptions)
        {
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "UTF-8", null));
            document.AppendChild(document.ImportNode(FElement, true));
            document.Save(APath.FullName);
        }
    }

    // The child elements of one parent that are named after T, as objects of T.
    public class Composition<T> : IEnumerable<T> where T : EngineeringObject
    {
        private readonly List<T> FItems = new List<T>();

        internal Composition(XmlElement AParent)
        {
            foreach (XmlNode node in AParent.ChildNodes)
            {
                if (node.Name == typeof(T).Name)
                    FItems.Add((T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { node }, null));
            }
        }

        public T this[int AIndex] { get { return FItems[AIndex]; } }

        public IEnumerator<T> GetEnumerator()
        {
            return FItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Project : EngineeringObject
    {
        internal Project(XmlElement AElement, FileInfo APath) : base(AElement)
        {
            Path = APath;
        }

        public FileInfo Path { get; private set; }
        public DeviceComposition Devices { get { return new DeviceComposition(FElement); } }
        public Composition<DeviceUserGroup> DeviceGroups { get { return new Composition<DeviceUserGroup>(FElement); } }
        public LanguageSettings LanguageSettings { get { return new LanguageSettings(FElement); } }
        public Composition<MultiLingualGraphic> Graphics { get { return new Composition<MultiLingualGraphic>(FElement); } }

        public void Close()
        {
            // The project was read whole by Open; nothing stays open.
        }
    }

    public class LanguageSettings : EngineeringObject
    {
        internal LanguageSettings(XmlElement AProject) : base(AProject)
        {
        }

        public Composition<Language> ActiveLanguages { get { return new Composition<Language>(FElement); } }

        // The language marked Reference="true", null where none is.
        public Language ReferenceLanguage
        {
            get
            {
                foreach (Language language in ActiveLanguages)
                {
                    if (language.FElement.GetAttribute("Reference") == "true")
                        return language;
                }
                return null;
            }
        }
    }

    public class MultiLingualGraphic : ExportableObject
    {
        internal MultiLingualGraphic(XmlElement AElement) : base(AElement)
        {
        }
    }
}
