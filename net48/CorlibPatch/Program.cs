// Copies a net48 reference assembly (argument 1) to argument 2, as the net48 builds compile against it. To mscorlib it
// adds three more constants of RuntimeFeature: the C# compiler allows an interface's members a default body only where
// the core library names the feature DefaultImplementationsOfInterfaces, takes IntPtr for the number nint only where it
// names NumericIntPtr, and a span as a type argument only where it names ByRefLikeGenerics. .NET Framework's names
// none, though Mono runs them. From System.Windows.Forms it takes Control.LogicalToDeviceUnits, which Mono's lacks, so
// that a call finds the polyfill's (Forms.cs). The copy is a reference assembly to compile against; nothing of it runs.
using Mono.Cecil;

using var module = ModuleDefinition.ReadModule(args[0]);
if (module.GetType("System.Runtime.CompilerServices.RuntimeFeature") is { } feature)
{
    foreach (var name in new[] { "DefaultImplementationsOfInterfaces", "NumericIntPtr", "ByRefLikeGenerics" })
    {
        if (!feature.Fields.Any(f => f.Name == name))
            feature.Fields.Add(new FieldDefinition(name, FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal | FieldAttributes.HasDefault,
                module.TypeSystem.String) { Constant = name });
    }
}
if (module.GetType("System.Windows.Forms.Control") is { } control)
{
    foreach (var method in control.Methods.Where(m => m.Name == "LogicalToDeviceUnits").ToList())
        control.Methods.Remove(method);
}
module.Write(args[1]);
