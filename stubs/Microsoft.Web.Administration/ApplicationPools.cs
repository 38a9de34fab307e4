// Part of the stand-in for IIS's Microsoft.Web.Administration: the pools of
// system.applicationHost/applicationPools.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem = 0,
        LocalService = 1,
        NetworkService = 2,
        SpecificUser = 3,
        ApplicationPoolIdentity = 4
    }

    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    public class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement xml) : base(xml, null, x => new ApplicationPool(x), "name", "add")
        {
        }

        public ApplicationPool Add(string sName)
        {
            return Add(new ApplicationPool(new XElement("add", new XAttribute("name", sName))));
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        // A pool's running state is not configuration: it lasts as long as this process.
        private static readonly HashSet<string> StoppedPools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal ApplicationPool(XElement xml) : base(xml, null)
        {
        }

        public string Name
        {
            get { return (string)Xml.Attribute("name"); }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            get { return (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), (string)Xml.Attribute("managedPipelineMode") ?? "Integrated"); }
            set { SetAttributeValue("managedPipelineMode", value); }
        }

        public string ManagedRuntimeVersion
        {
            get { return (string)Xml.Attribute("managedRuntimeVersion"); }
            set { SetAttributeValue("managedRuntimeVersion", value); }
        }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return new ApplicationPoolProcessModel(GetChildElement("processModel").Xml); }
        }

        /// <summary>
        /// State comes from a static set kept in this process, where any pool, configured or not,
        /// counts as Started; IIS's class asks the running service instead.
        /// </summary>
        public ObjectState State
        {
            get { return StoppedPools.Contains(Name) ? ObjectState.Stopped : ObjectState.Started; }
        }

        /// <summary>
        /// Start and Stop only edit that set, while in IIS they start or stop the pool itself.
        /// </summary>
        public ObjectState Start()
        {
            StoppedPools.Remove(Name);
            return State;
        }

        public ObjectState Stop()
        {
            StoppedPools.Add(Name);
            return State;
        }
    }

    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement xml) : base(xml, null)
        {
        }

        public ProcessModelIdentityType IdentityType
        {
            get { return (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), (string)Xml.Attribute("identityType") ?? "ApplicationPoolIdentity"); }
            set { SetAttributeValue("identityType", value); }
        }

        public string UserName
        {
            set { SetAttributeValue("userName", value); }
        }

        public string Password
        {
            set { SetAttributeValue("password", value); }
        }
    }
}
