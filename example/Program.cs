// Starts the example host: `dotnet run --project example [-- CONFIG_FOLDER]`, one command a line
// on standard input.
namespace SmartContainers.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string configFolder = args.Length > 0 ? args[0] : System.IO.Path.Combine("BepInEx", "config");
            using (var host = new Host(configFolder, System.Console.Out))
            {
                string line;
                while ((line = System.Console.ReadLine()) != null) host.Run(line);
            }
        }
    }
}
