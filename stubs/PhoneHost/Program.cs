// Stands in for the phone OS starting the app: the host reads typed commands, one a line (also
// from a piped file), and prints the screen after each. IXRANIX_URL names the server.
using System;

namespace PhoneHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var phone = Phone.Start(new Uri(Environment.GetEnvironmentVariable("IXRANIX_URL") ?? "http://127.0.0.1:5080"));
            Console.WriteLine(phone.Screen());
            string line;
            while (!phone.Closed && (line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                Console.WriteLine(phone.Run(line));
            }
            return 0;
        }
    }
}
