/*
 * Declares three projector operations, each driven by a ProjectorConfig: waiting for the port,
 * reading a power code, and sending a command with logging.
 */
using System;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace WatchdogSystem
{
    internal interface IProjectorTransport
    {
        bool WaitForPort(ProjectorConfig config, Action<string> log, CancellationToken token);
        string ReadPowerCode(ProjectorConfig config);
        void Send(ProjectorConfig config, string command, string action, Action<string> log);
    }
}
