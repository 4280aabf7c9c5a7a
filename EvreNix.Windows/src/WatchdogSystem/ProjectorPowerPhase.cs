/*
 * Lists projector power states: steady On and Standby, transitional WarmingUp and Cooling, and
 * Fault and Unknown.
 */
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WatchdogSystem
{
    internal enum ProjectorPowerPhase
    {
        On,
        WarmingUp,
        Cooling,
        Standby,
        Fault,
        Unknown
    }
}
