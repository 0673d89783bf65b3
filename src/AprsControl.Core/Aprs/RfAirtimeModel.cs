namespace AprsControl.Core.Aprs;

/// <summary>
/// Reliable-group capacity in the <see cref="RfCapacityResult"/> form, computed by the airtime
/// model of <see cref="Network.RfAirtimeModel"/>.
/// </summary>
public static class RfAirtimeModel
{
    /// <summary>
    /// Capacity of a confirmed fan-out at <paramref name="baudRate"/>: each member exchange is one
    /// message and <paramref name="responsePackets"/> reply frames (ACKs) over the default path.
    /// <paramref name="responseWindowSeconds"/> and <paramref name="candidateMembers"/> describe the
    /// planned send; the safe member count comes from the channel budget alone.
    /// </summary>
    public static RfCapacityResult Analyze(int baudRate, int responsePackets, int responseWindowSeconds, int candidateMembers)
    {
        var ackBytes = Network.RfAirtimeModel.DefaultAckPayloadBytes * Math.Max(1, responsePackets);
        var r = Network.RfAirtimeModel.Analyze(baudRate, ackPayloadBytes: ackBytes);
        return new RfCapacityResult(
            r.BaudRate, r.Digipeaters, r.MessagePayloadBytes, r.AckPayloadBytes, r.TotalMessageFrameBytes,
            r.TxDelaySeconds, r.SingleTransmissionSeconds, r.OneWayDeliverySeconds, r.RetryMargin,
            r.ConfirmedExchangeSeconds, r.AppBudgetSeconds, r.MaxSimultaneousSafeMembers);
    }
}
