// Stand-in (test double) entry point: one exe that plays the outside parts the launcher needs and
// that cannot be had here, chosen by its own file name (python.exe = engine, TeltedorSetup* = setup).
namespace VelveVio.Stubs;

static class Program
{
    static int Main(string[] args)
    {
        var name = Path.GetFileName(Environment.ProcessPath) ?? "";
        if (name.Equals("python.exe", StringComparison.OrdinalIgnoreCase)) return Engine.Run(args);
        if (name.StartsWith("TeltedorSetup", StringComparison.OrdinalIgnoreCase)) return Setup.Run(args);
        Console.Error.WriteLine("usage: copy as python.exe (engine stand-in) or TeltedorSetup*.exe (installer stand-in)");
        return 2;
    }
}
