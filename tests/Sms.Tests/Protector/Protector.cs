// Test helper, run under Mono: prints the secret (argument 2) protected by the protector of sms.exe (argument 1),
// its own DpapiSecretProtector, as the program keeps it in account.json.
using System.Reflection;

internal static class Protector
{
    private static void Main(string[] args)
    {
        var type = Assembly.LoadFrom(args[0]).GetType("Sms.App.DpapiSecretProtector", true);
        var protector = Activator.CreateInstance(type, nonPublic: true);
        Console.Write(type.GetMethod("Protect").Invoke(protector, [args[1]]));
    }
}
