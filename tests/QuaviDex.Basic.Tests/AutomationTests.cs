using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using QuaviDex.Basic.Automation;
using Xunit;

namespace QuaviDex.Basic.Tests
{
    public class AutomationTests
    {
        [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private sealed class Client : IAutomationClient
        {
            public readonly ConcurrentQueue<AutomationStatus> Statuses = new ConcurrentQueue<AutomationStatus>();
            public void ReceiveStatus(AutomationStatus status) => Statuses.Enqueue(status);
            public void ReceiveMessage(string message) { }
        }

        [Fact]
        public void ServesAClientOverNetTcp()
        {
            // The host's named-pipe listener keeps a Mono thread-pool thread blocked in its accept after the host
            // closes, and unloading the domain that owns that thread crashes the runtime. So the service runs in a
            // domain of its own, set up as this one (with this assembly's App.config), which is never unloaded.
            AppDomain.CreateDomain(nameof(ServesAClientOverNetTcp), null, AppDomain.CurrentDomain.SetupInformation).DoCallBack(() =>
            {
                // xunit's assertion exceptions can't cross domains, so a failure crosses as its text.
                try
                {
                    Serve();
                }
                catch (Exception e)
                {
                    throw new Exception(e.ToString());
                }
            });
        }

        private static void Serve()
        {
            using (var rig = new Rig())
            {
                // Joined as the start joins them (see the notes): the two events open and print a project.
                var host = new AutomationHost(rig.Basic);
                string project = null;
                host.OpenZensazaProjectFileRequested += p => project = p;
                host.StartPrintRequested += () => rig.Basic.RunAsync(project);
                var client = new Client();
                var factory = new DuplexChannelFactory<IAutomation>(new InstanceContext(client), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:18015/Automation");
                try
                {
                    var service = factory.CreateChannel();
                    service.Initialize();
                    service.Home();
                    Assert.Contains("G28 T", rig.Board.Received);
                    service.Move(10, 20, 5);
                    Assert.Equal(new[] { 10.0, 20, 5 }, new[] { rig.Board.X, rig.Board.Y, rig.Board.Z });
                    Assert.NotNull(service.GetPosition());
                    Assert.Equal("M114", rig.Board.Received.Last());

                    service.OpenZensazaProject(rig.MakeArchive("box"));
                    rig.Board.Received.Clear();
                    var sending = new ManualResetEventSlim();
                    var release = new ManualResetEventSlim();
                    rig.Basic.NewMessageEvent += m => { sending.Set(); release.Wait(); };
                    service.Print();
                    Assert.True(sending.Wait(10000));
                    service.CancelPrint();
                    release.Set();

                    rig.WaitIdle();
                    Assert.Equal(new[] { "M999", "M200 S000", "M200" }, rig.Board.Received);
                    Assert.True(SpinWait.SpinUntil(() => client.Statuses.Any(s => s.State == AutomationState.Idle && s.Message.Contains("box")), 5000));
                }
                finally
                {
                    factory.Abort();
                    Task.Run(() => host.Dispose()).Wait(TimeSpan.FromSeconds(5));
                }
            }
        }
    }
}
