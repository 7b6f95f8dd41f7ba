// Stand-in for the DllExport attribute of the UnmanagedExports package, which the registry here does not serve.
// It only marks a method with the name under which the host finds it; ArmaHost reads that name.
using System;
using System.Runtime.InteropServices;
namespace RGiesecke.DllExport
{
    [AttributeUsage(AttributeTargets.Method)]
    public class DllExportAttribute : Attribute
    {
        public DllExportAttribute(string exportName)
        {
            ExportName = exportName;
        }

        public string ExportName { get; }
        public CallingConvention CallingConvention { get; set; }
    }
}
