// Stand-in for TIA Portal Openness (Siemens.Engineering): devices and their software.
using System.Xml;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.HW
{
    public class DeviceComposition : Composition<Device>
    {
        internal DeviceComposition(XmlElement AParent) : base(AParent)
        {
        }
    }

    public class Device : EngineeringObject
    {
        internal Device(XmlElement AElement) : base(AElement)
        {
        }

        public Composition<DeviceItem> DeviceItems { get { return new Composition<DeviceItem>(FElement); } }
    }

    public class DeviceUserGroup : EngineeringObject
    {
        internal DeviceUserGroup(XmlElement AElement) : base(AElement)
        {
        }

        public DeviceComposition Devices { get { return new DeviceComposition(FElement); } }
        public Composition<DeviceUserGroup> Groups { get { return new Composition<DeviceUserGroup>(FElement); } }
    }

    public class DeviceItem : EngineeringObject
    {
        internal DeviceItem(XmlElement AElement) : base(AElement)
        {
        }

        public string TypeIdentifier { get { return FElement.GetAttribute("TypeIdentifier"); } }

        // The item's software as a SoftwareContainer, null where the item holds none.
        public T GetService<T>() where T : class
        {
            // Any T other than SoftwareContainer gets null in this stub, because the as-cast
            // fails, unlike Openness, where for example GetService<NetworkInterface>() gives the
            // item's network interface.
            foreach (XmlNode node in FElement.ChildNodes)
            {
                if (node.Name == "PlcSoftware")
                    return new SoftwareContainer(new PlcSoftware((XmlElement)node)) as T;
                if (node.Name == "HmiTarget")
                    return new SoftwareContainer(new HmiTarget((XmlElement)node)) as T;
            }
            return null;
        }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public class SoftwareContainer
    {
        internal SoftwareContainer(EngineeringObject ASoftware)
        {
            Software = ASoftware;
        }

        public EngineeringObject Software { get; private set; }
    }
}

namespace Siemens.Engineering.SW
{
    public class PlcSoftware : EngineeringObject
    {
        internal PlcSoftware(XmlElement AElement) : base(AElement)
        {
        }
    }
}
