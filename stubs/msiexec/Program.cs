// Stand-in for the program that runs an installer (msiexec.exe), which these machines lack. It is
// the host's part and no more: it loads a custom-action assembly, sets properties on one session of
// the msi.dll stand-in, and runs each named custom action in turn, as Windows Installer calls it.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace MsiExec
{
    public static class Program
    {
        private const int SessionHandle = 1;

        /// <summary>
        /// msiexec.exe &lt;custom action dll&gt; [PROPERTY=VALUE …] &lt;Namespace.Class.Method&gt; …
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: msiexec.exe <custom action dll> [PROPERTY=VALUE ...] <Namespace.Class.Method> ...");
                return 1639;
            }

            var assembly = Assembly.LoadFrom(args[0]);
            foreach (var property in args.Skip(1).Where(a => a.Contains('=')))
            {
                var separator = property.IndexOf('=');
                Session.FromHandle((IntPtr)SessionHandle, false)[property.Substring(0, separator)] = property.Substring(separator + 1);
            }

            foreach (var action in args.Skip(1).Where(a => !a.Contains('=')))
            {
                var separator = action.LastIndexOf('.');
                var method = assembly.GetType(action.Substring(0, separator), true).GetMethod(action.Substring(separator + 1), BindingFlags.Public | BindingFlags.Static);
                var name = method.Name;
                Console.WriteLine($"Action start: {name}.");

                // The property named after the action is its CustomActionData, as for a deferred action.
                var session = Session.FromHandle((IntPtr)SessionHandle, false);
                session["CustomActionData"] = session[name];
                var argument = method.GetParameters()[0].ParameterType == typeof(Session) ? (object)session : SessionHandle.ToString();
                object result;
                try
                {
                    result = method.Invoke(null, new[] { argument });
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine($"Action {name} threw {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                    return 1603;
                }
                Console.WriteLine($"Action ended: {name}. Return value: {result}.");
            }
            return 0;
        }
    }
}
