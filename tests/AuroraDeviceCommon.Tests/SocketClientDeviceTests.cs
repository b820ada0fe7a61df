/*
 * Connects a SocketClientDevice subclass to a loopback TcpListener and checks what its Received
 * observable delivers. The handler runs off the test thread, so the handler and the checks share
 * the lists under a lock. The handler also signals completion through an event once five bytes
 * have arrived.
 */
using Aurora.Api;
using Aurora.Api.Devices;
using AuroraDeviceCommon.Devices;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace AuroraDeviceCommon.Tests
{
    public class SocketClientDeviceTests
    {
        private class SocketDevice : SocketClientDevice
        {
            public SocketDevice(int port) : base("Socket1")
            {
                Config = new DeviceConfig { ConnConfig = new SocketConnConfig { Address = new Address { IpAddress = "127.0.0.1", PortNumber = port } } };
            }
        }

        [Fact]
        public void ConnectsReceivesAndDisconnects()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var device = new SocketDevice(((IPEndPoint)listener.LocalEndpoint).Port);
            var received = new List<byte>();
            var sizes = new List<int>();
            var all = new ManualResetEventSlim();

            using (device.Received.Subscribe(bytes => { lock (received) { sizes.Add(bytes.Length); received.AddRange(bytes); if (received.Count >= 5) all.Set(); } }))
            {
                Assert.Equal(0, device.Activate());
                Assert.True(device.IsActivated);
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    peer.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                    // The pause makes the two writes likely to arrive in separate reads, and the
                    // check is on the joined bytes, not on how they were chunked.
                    Thread.Sleep(50);
                    peer.GetStream().Write(new byte[] { 4, 5 }, 0, 2);
                    Assert.True(all.Wait(5000));
                    Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, received);

                    peer.Close();
                    Thread.Sleep(200);
                    lock (received)
                    {
                        // Closing the peer must not push an empty array to subscribers.
                        Assert.DoesNotContain(0, sizes);
                    }

                    Assert.Equal(0, device.Deactivate());
                    // Deactivate clears the client as well as the activated flag.
                    Assert.Null(device.Client);
                    Assert.False(device.IsActivated);
                }
            }
            listener.Stop();
        }

        [Fact]
        public void ActivateWithNothingListeningFails()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var device = new SocketDevice(((IPEndPoint)listener.LocalEndpoint).Port);
            // With the listener stopped the port is closed, so Activate fails with -1000000 and
            // leaves no client behind.
            listener.Stop();

            Assert.Equal(-1000000, device.Activate());
            Assert.False(device.IsActivated);
            Assert.Null(device.Client);
        }
    }
}
