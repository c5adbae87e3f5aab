/*
 * An attribute that names the WMI namespace and class a wrapper type maps to. It is allowed once
 * per class and is not inherited by subclasses.
 */
namespace PelroTo.Vss.Common.Windows.Wmi
{
    using System;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class WmiClassAttribute : Attribute
    {
        public WmiClassAttribute(string wmiNamespace, string className)
        {
            WmiNamespace = wmiNamespace;
            ClassName = className;
        }

        public string WmiNamespace { get; }

        public string ClassName { get; }
    }
}
