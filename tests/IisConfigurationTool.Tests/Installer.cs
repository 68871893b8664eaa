using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using TortaNix;
using Xunit.Sdk;
using ActionResult = TortaNix.ActionResult;

namespace IisConfigurationTool.Tests
{
    /// <summary>The two forms of the custom actions: part 001's DTF ones and part 002's.</summary>
    public enum Form
    {
        ZenveTo,
        TortaNix
    }

    /// <summary>Runs a theory once for each form.</summary>
    public sealed class BothFormsAttribute : DataAttribute
    {
        public override IEnumerable<object[]> GetData(MethodInfo testMethod) => new[] { new object[] { Form.ZenveTo }, new object[] { Form.TortaNix } };
    }

    /// <summary>
    /// A fresh session on the msi.dll stand-in, on which custom actions run through their entry
    /// points as Windows Installer calls them.
    /// </summary>
    internal sealed class Installer
    {
        private static int _lastHandle;
        private readonly MsiSession _session;

        public Installer(Form form)
        {
            Form = form;
            Handle = Interlocked.Increment(ref _lastHandle);
            _session = new MsiSession(Handle.ToString());
        }

        public Form Form { get; }

        public int Handle { get; }

        public string this[string name]
        {
            get => _session.GetProperty(name);
            set => _session.SetProperty(name, value);
        }

        /// <summary>Part 001's result where part 002 answers Failure.</summary>
        public string Failed => Form == Form.ZenveTo ? "NotExecuted" : "Failure";

        public Session DtfSession => Session.FromHandle((IntPtr)Handle, false);

        /// <summary>Runs the named action with data as its CustomActionData; gives its result's name.</summary>
        public string Run(string action, string data = "")
        {
            this["CustomActionData"] = data;
            try
            {
                return Form == Form.ZenveTo
                    ? typeof(ZenveTo.CustomActions).GetMethod(action).Invoke(null, new object[] { DtfSession }).ToString()
                    : ((ActionResult)typeof(TortaNix.CustomActions).GetMethod(action).Invoke(null, new object[] { Handle.ToString() })).ToString();
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
