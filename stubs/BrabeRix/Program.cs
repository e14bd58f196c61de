// Starts the BrabeRix replacement: dotnet run --project stubs/BrabeRix -- PORT EMAIL[=PHONE] ...
// This console is the owner's inbox and phone; each line typed is a reply to the newest text.
namespace BrabeRix
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (var server = new Server(int.Parse(args[0]), args.Skip(1)))
            {
                Console.WriteLine("BrabeRix replacement on http://127.0.0.1:" + args[0] + "/cgi-bin/ - reply Y, N or LOCK to a text");
                for (string line; (line = Console.ReadLine()) != null;) server.Reply(line);
                // With no console input left, it goes on serving.
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
