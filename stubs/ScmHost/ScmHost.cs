// Stand-in for Windows' service control manager, for running a service under Mono on Linux: it runs
// the service exe named first, starts its services with the other arguments, passes them one
// session notification a line of standard input, "<SessionChangeReason name> <session id>", and
// stops them on "stop" or at the end of input.
using System;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace ScmHost
{
    static class Program
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static string[] startArgs;

        static void Main(string[] args)
        {
            startArgs = args.Skip(1).ToArray();
            FieldInfo runService = typeof(ServiceBase).GetField("RunService", Hidden);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, typeof(Program).GetMethod("Run", Hidden)));
            Assembly.LoadFrom(args[0]).EntryPoint.Invoke(null, null);
        }

        private static void Run(ServiceBase[] services)
        {
            foreach (ServiceBase service in services)
            {
                Call(service, "OnStart", startArgs);
            }
            string line;
            while ((line = Console.ReadLine()) != null && line != "stop")
            {
                string[] words = line.Split(' ');
                SessionChangeReason reason;
                int sessionId;
                if (words.Length != 2 || !Enum.TryParse(words[0], out reason) || !int.TryParse(words[1], out sessionId))
                {
                    Console.Error.WriteLine("Not a session notification: " + line);
                    continue;
                }
                object description = Activator.CreateInstance(typeof(SessionChangeDescription), Hidden, null, new object[] { reason, sessionId }, null);
                foreach (ServiceBase service in services.Where(s => s.CanHandleSessionChangeEvent))
                {
                    Call(service, "OnSessionChange", description);
                }
            }
            foreach (ServiceBase service in services)
            {
                service.Stop();
            }
        }

        private static void Call(ServiceBase service, string method, object argument)
        {
            typeof(ServiceBase).GetMethod(method, Hidden).Invoke(service, new[] { argument });
        }
    }
}
