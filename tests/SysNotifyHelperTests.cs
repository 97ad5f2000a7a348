using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Xunit;

namespace Obrotro.Wem.Native.SysNotify.Tests
{
    /// <summary>
    /// Runs the jobs of SysNotifyHelper against the stand-in in stubs/. SysNotifyHelper is static,
    /// so all its tests stay in this one class, whose tests xunit runs one at a time.
    /// </summary>
    public class SysNotifyHelperTests : IDisposable
    {
        /// <summary>
        /// The service name that the tests register.
        /// </summary>
        private const string Service = "SysNotifyTests";

        /// <summary>
        /// The pipe through which the stand-in hears of logons and logoffs for a service.
        /// </summary>
        private static string PipeOf(string service)
        {
            return "/tmp/Sysntfy." + service;
        }

        /// <summary>
        /// Every message logged, in order; the stand-in's thread adds to it too.
        /// </summary>
        private readonly List<string> log = new List<string>();

        /// <summary>
        /// Collects the log of each test from its start.
        /// </summary>
        public SysNotifyHelperTests()
        {
            SysNotifyHelper.Logger = (level, message) =>
            {
                lock (log)
                {
                    log.Add(message);
                }
            };
        }

        /// <summary>
        /// Leaves the helper unregistered for the next test.
        /// </summary>
        public void Dispose()
        {
            SysNotifyHelper.Unregister();
            SysNotifyHelper.Logger = null;
        }

        /// <summary>
        /// A copy of the messages logged so far.
        /// </summary>
        private List<string> Messages()
        {
            lock (log)
            {
                return log.ToList();
            }
        }

        /// <summary>
        /// Register starts the server once, Unregister stops it, and each does nothing a second time.
        /// </summary>
        [Fact]
        public void RegisterStartsTheServerOnceAndUnregisterStopsIt()
        {
            SysNotifyHelper.Register(Service);

            Assert.True(SysNotifyHelper.Started);
            Assert.Equal(new[] { "Started user logon notification processing." }, Messages());
            // The stand-in reads the name as Unicode, as Sysntfy.dll does, so the pipe is found
            // under it only if Register sends it so.
            Assert.True(File.Exists(PipeOf(Service)));

            // While started, another name is ignored.
            SysNotifyHelper.Register(Service + "Other");
            Assert.Single(Messages());
            Assert.False(File.Exists(PipeOf(Service + "Other")));

            SysNotifyHelper.Unregister();
            Assert.False(SysNotifyHelper.Started);
            Assert.Equal("Stopped user logon notification processing.", Messages().Last());
            Assert.False(File.Exists(PipeOf(Service)));

            SysNotifyHelper.Unregister();
            Assert.Equal(2, Messages().Count);
        }

        /// <summary>
        /// Register checks its argument before it starts anything.
        /// </summary>
        [Fact]
        public void RegisterRefusesAnEmptyOrNullName()
        {
            Assert.Throws<ArgumentException>(() => SysNotifyHelper.Register(""));
            Assert.Throws<ArgumentException>(() => SysNotifyHelper.Register(null));
            Assert.False(SysNotifyHelper.Started);
            Assert.Empty(Messages());
        }

        /// <summary>
        /// Each notification reaches its own handler, through the parameter block and the impersonation.
        /// </summary>
        [Fact]
        public void LogonAndLogoffReachTheirHandlersUpToReadingTheIdentity()
        {
            SysNotifyHelper.Register(Service);
            using (var pipe = new StreamWriter(new FileStream(PipeOf(Service), FileMode.Open, FileAccess.Write)))
            {
                pipe.Write("logon 7\nlogoff 7\n");
            }

            var watch = Stopwatch.StartNew();
            while (Messages().Count < 3 && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(20);
            }
            var messages = Messages();

            // Mono does not implement WindowsIdentity.User, so each notification ends there; a
            // Win32Exception would mean the impersonation or the parameter block failed first.
            Assert.Equal(3, messages.Count);
            Assert.StartsWith("Error happened while processing user logon.", messages[1]);
            Assert.StartsWith("Error happened while processing user logoff.", messages[2]);
            foreach (var message in messages.Skip(1))
            {
                Assert.Contains("System.NotImplementedException", message);
                Assert.DoesNotContain("Win32Exception", message);
            }
        }

        /// <summary>
        /// The logger's exceptions are swallowed.
        /// </summary>
        [Fact]
        public void ALoggerThatThrowsDoesNotBreakRegisterOrUnregister()
        {
            SysNotifyHelper.Logger = (level, message) => throw new InvalidOperationException(message);

            SysNotifyHelper.Register(Service);
            Assert.True(SysNotifyHelper.Started);

            SysNotifyHelper.Unregister();
            Assert.False(SysNotifyHelper.Started);
            Assert.False(File.Exists(PipeOf(Service)));
        }
    }
}
