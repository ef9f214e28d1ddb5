// Starts the stand-in update service (see UpdateService.cs) until the process is stopped.
using System;
using System.Threading;

namespace UpdateServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: UpdateServer PORT ID VERSION ZIP [--readme URL] [--alert TEXT]");
                return 2;
            }
            string readme = null, alert = null;
            for (int i = 4; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--readme")
                    readme = args[i + 1];
                else if (args[i] == "--alert")
                    alert = args[i + 1];
            }
            var service = new UpdateService(int.Parse(args[0]), args[1], args[2], args[3], readme, alert, Console.Out);
            service.Start();
            Console.WriteLine("Update service stand-in on http://localhost:{0}/ serving {1} version {2}", args[0], args[3], args[2]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
