/*
 * Opens embedded resources stored under a res folder, building the manifest name from the assembly
 * name.
 */
using System;
using System.IO;
using System.Reflection;

namespace TelbeZo.UI;

public class Resource
{
    public static Stream LoadStream(string path) => LoadStream(typeof(Resource).Assembly, path);
    public static Stream LoadStream(Assembly assembly, string path)
    {
        // For an assembly named A and the path img.icon.ico this gives A.res.img.icon.ico; a
        // missing name throws.
        var resFullName = $"{assembly.GetName().Name}.res.{path}";

        return assembly.GetManifestResourceStream(resFullName) ?? throw new NullReferenceException();
    }
}
