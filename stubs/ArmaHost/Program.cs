// Stand-in for Arma 3: loads an extension and calls its exported entry point as callExtension does.
// Usage: ArmaHost.exe EXTENSION.dll EXPORT [FUNCTION]
using System;
using System.Linq;
using System.Reflection;
using System.Text;
namespace ArmaHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Console.WriteLine(Call(Assembly.LoadFrom(args[0]), args[1], args.Length > 2 ? args[2] : ""));
        }

        public static string Call(Assembly extension, string export, string function)
        {
            // Matches the export by attribute name through reflection; Arma 3 instead looks up a
            // native export of the DLL.
            var entry = extension.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .First(method => method.GetCustomAttributesData().Any(attribute =>
                    attribute.AttributeType.Name == "DllExportAttribute" && (string)attribute.ConstructorArguments[0].Value == export));
            var output = new StringBuilder(10240);
            entry.Invoke(null, new object[] { output, 10240, function });
            return output.ToString();
        }
    }
}
