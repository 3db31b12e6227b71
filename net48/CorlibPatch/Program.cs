// Copies the net48 reference mscorlib (argument 1) to argument 2 with three more constants of RuntimeFeature: the C#
// compiler allows an interface's members a default body only where the core library names the feature
// DefaultImplementationsOfInterfaces, takes IntPtr for the number nint only where it names NumericIntPtr, and a
// span as a type argument only where it names ByRefLikeGenerics. .NET Framework's names none, though Mono runs them. The copy is a reference assembly to compile against;
// nothing of it runs.
using Mono.Cecil;

using var module = ModuleDefinition.ReadModule(args[0]);
var feature = module.GetType("System.Runtime.CompilerServices.RuntimeFeature");
foreach (var name in new[] { "DefaultImplementationsOfInterfaces", "NumericIntPtr", "ByRefLikeGenerics" })
{
    if (!feature.Fields.Any(f => f.Name == name))
        feature.Fields.Add(new FieldDefinition(name, FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal | FieldAttributes.HasDefault,
            module.TypeSystem.String) { Constant = name });
}
module.Write(args[1]);
