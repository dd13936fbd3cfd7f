// Stand-in for TIA Portal Openness (Siemens.Engineering): an HMI device's objects.
using System.Globalization;
using System.Xml;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.Hmi.TextGraphicList;

namespace Siemens.Engineering.Hmi
{
    // Its screens, templates and tag tables sit in its own element, which is also their root folder.
    public class HmiTarget : EngineeringObject
    {
        internal HmiTarget(XmlElement AElement) : base(AElement)
        {
        }

        public ScreenFolder ScreenFolder { get { return new ScreenFolder(FElement); } }
        public ScreenTemplateFolder ScreenTemplateFolder { get { return new ScreenTemplateFolder(FElement); } }
        public TagFolder TagFolder { get { return new TagFolder(FElement); } }
        public Composition<TextList> TextLists { get { return new Composition<TextList>(FElement); } }
        public Composition<GraphicList> GraphicLists { get { return new Composition<GraphicList>(FElement); } }
    }
}

namespace Siemens.Engineering.Hmi.Screen
{
    public class ScreenComposition : Composition<Screen>
    {
        internal ScreenComposition(XmlElement AParent) : base(AParent)
        {
        }
    }

    public class ScreenTemplateComposition : Composition<ScreenTemplate>
    {
        internal ScreenTemplateComposition(XmlElement AParent) : base(AParent)
        {
        }
    }

    public class Screen : ExportableObject
    {
        internal Screen(XmlElement AElement) : base(AElement)
        {
        }
    }

    public class ScreenTemplate : ExportableObject
    {
        internal ScreenTemplate(XmlElement AElement) : base(AElement)
        {
        }
    }

    public class ScreenFolder : EngineeringObject
    {
        internal ScreenFolder(XmlElement AElement) : base(AElement)
        {
        }

        public ScreenComposition Screens { get { return new ScreenComposition(FElement); } }
        public Composition<ScreenUserFolder> Folders { get { return new Composition<ScreenUserFolder>(FElement); } }
    }

    public class ScreenUserFolder : ScreenFolder
    {
        internal ScreenUserFolder(XmlElement AElement) : base(AElement)
        {
        }
    }

    public class ScreenTemplateFolder : EngineeringObject
    {
        internal ScreenTemplateFolder(XmlElement AElement) : base(AElement)
        {
        }

        public ScreenTemplateComposition ScreenTemplates { get { return new ScreenTemplateComposition(FElement); } }
        public Composition<ScreenTemplateUserFolder> Folders { get { return new Composition<ScreenTemplateUserFolder>(FElement); } }
    }

    public class ScreenTemplateUserFolder : ScreenTemplateFolder
    {
        internal ScreenTemplateUserFolder(XmlElement AElement) : base(AElement)
        {
        }
    }
}

namespace Siemens.Engineering.Hmi.Tag
{
    public class TagTableComposition : Composition<TagTable>
    {
        internal TagTableComposition(XmlElement AParent) : base(AParent)
        {
        }
    }

    public class TagTable : ExportableObject
    {
        internal TagTable(XmlElement AElement) : base(AElement)
        {
        }
    }

    public class TagFolder : EngineeringObject
    {
        internal TagFolder(XmlElement AElement) : base(AElement)
        {
        }

        public TagTableComposition TagTables { get { return new TagTableComposition(FElement); } }
        public Composition<TagUserFolder> Folders { get { return new Composition<TagUserFolder>(FElement); } }
    }

    public class TagUserFolder : TagFolder
    {
        internal TagUserFolder(XmlElement AElement) : base(AElement)
        {
        }
    }
}

namespace Siemens.Engineering.Hmi.TextGraphicList
{
    public class TextList : ExportableObject
    {
        internal TextList(XmlElement AElement) : base(AElement)
        {
        }
    }

    public class GraphicList : ExportableObject
    {
        internal GraphicList(XmlElement AElement) : base(AElement)
        {
        }
    }
}

namespace Siemens.Engineering.Hmi.Globalization
{
    public class Language : EngineeringObject
    {
        internal Language(XmlElement AElement) : base(AElement)
        {
        }

        public CultureInfo Culture { get { return CultureInfo.GetCultureInfo(FElement.GetAttribute("Culture")); } }
    }
}

// Program.cs imports these namespaces but uses nothing from them; a type makes each exist.
namespace Siemens.Engineering.Library
{
    public static class LibraryNamespace
    {
    }
}

namespace Siemens.Engineering.Hmi.RuntimeScripting
{
    public static class RuntimeScriptingNamespace
    {
    }
}

namespace Siemens.Engineering.Hmi.Communication
{
    public static class CommunicationNamespace
    {
    }
}
