/*
 * Two checks on the running service. One opens both hosts through Program.OpenHosts, calls the
 * local host over basic HTTP as a client, and adds and reads back a user with its count. The other
 * compares the free space the service reports with what df prints for the storage root. The
 * finally block closes every host even if an assertion fails.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using Telbeno.Lmo.UsaContracts;
using Xunit;
using static Telbeno.Lmo.UsaService.Tests.StorageArea;

namespace Telbeno.Lmo.UsaService.Tests
{
    public class HostTests
    {
        [Fact]
        public void TheLocalServiceAnswersOverHttp()
        {
            Prepare();
            ServiceHost[] hosts = Program.OpenHosts();
            try
            {
                // hosts[0] is the local host, so this reaches the local service at its configured
                // address.
                var factory = new ChannelFactory<IUserStorageService>(new BasicHttpBinding(), hosts[0].Description.Endpoints[0].Address);
                IUserStorageService client = factory.CreateChannel();
                Assert.Equal(0, client.AddLmoUser(true, "remote", User("remote")));
                int count = 0;
                Assert.Equal("remote", Assert.Single(client.GetAllLmoUser(true, "remote", 10, 1, ref count, null)).UserID);
                Assert.Equal(1, count);
                factory.Close();
            }
            finally
            {
                foreach (ServiceHost host in hosts) host.Close();
            }
        }

        [Fact]
        public void FreeDiskSpaceIsTheStorageFileSystems()
        {
            long free = Local.GetFreeDiskSpaceAvailableForLocalDb(true, "spacer");
            var start = new ProcessStartInfo("df", "-B1 --output=avail " + Root) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var df = Process.Start(start))
            {
                long expected = long.Parse(df.StandardOutput.ReadToEnd().Split('\n')[1].Trim());
                Assert.True(free > 0);
                Assert.InRange(free, expected * 0.97, expected * 1.03);
            }
        }
    }
}
