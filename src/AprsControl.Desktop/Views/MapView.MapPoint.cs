/*
 * Defines the immutable pin record MapView plots, holding position, labels and optional heartbeat
 * and symbol data, and working out liveness and the APRS symbol each time they are read.
 */
using System;
using Avalonia.Controls;
using AprsControl.Core.Aprs;

namespace AprsControl.Desktop.Views;

public partial class MapView : UserControl
{
    private enum PinKind { Qth, Station, Person }

    private sealed record MapPoint(
        PinKind Kind, string Title, double Lat, double Lon, string Callsign, string Detail,
        string? HeartbeatStatus = null, DateTime? HeartbeatLastHeardUtc = null,
        string? SymbolTable = null, string? SymbolCode = null,
        bool IsMessengerPeer = false, bool IsEmergency = false)
    {
        /// <summary>
        /// A null status means no heartbeat, so it is false; any other status except exactly
        /// "OFFLINE" counts as live.
        /// </summary>
        public bool HasLiveHeartbeat => HeartbeatStatus is not null && HeartbeatStatus != "OFFLINE";

        /// <summary>Real APRS symbol resolved from the report's table + code.</summary>
        public AprsSymbols.SymbolInfo Symbol =>
            AprsSymbols.Resolve(SymbolTable, SymbolCode);
    }
}
