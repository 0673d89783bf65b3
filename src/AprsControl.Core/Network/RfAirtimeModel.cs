/*
 * Estimates AX.25 frame size and airtime from payload length, digipeater count and baud rate, and
 * builds on those figures to find how many confirmed exchanges fit in a budget. Frame bytes feed
 * serialization time, which adds TX delay for one transmission and is multiplied per hop for
 * one-way delivery. Forward plus ACK delivery, scaled by a retry margin, gives one exchange.
 * MaxSafeFanoutMembers divides the app budget by that exchange time, and Analyze gathers every
 * intermediate value into an RfCapacityResult.
 */
using System;

namespace AprsControl.Core.Network;

/// <summary>Planning numbers for single- and multi-station AX.25 RF traffic.</summary>
public readonly record struct RfCapacityResult(
    int BaudRate,
    int Digipeaters,
    int MessagePayloadBytes,
    int AckPayloadBytes,
    int TotalMessageFrameBytes,
    double TxDelaySeconds,
    double SingleTransmissionSeconds,
    double OneWayDeliverySeconds,
    double RetryMargin,
    double ConfirmedExchangeSeconds,
    double AppBudgetSeconds,
    int MaxSimultaneousSafeMembers);

/// <summary>
/// Deterministic AX.25 airtime estimates.
/// </summary>
public static class RfAirtimeModel
{
    /// <summary>
    /// Each AX.25 address, callsign plus SSID, occupies seven bytes; source and destination are the
    /// minimum two.
    /// </summary>
    public const int AddressFieldBytes = 7;
    public const int MinAddresses = 2;
    public const int ControlPlusPidBytes = 2;
    public const int FcsBytes = 2;
    public const int FlagAndStuffingBytes = 6;
    public const double DefaultTxDelaySeconds = 0.30;
    public const double DefaultTurnaroundSeconds = 0.20;
    public const int DefaultPayloadBytes = 60;
    public const int DefaultAckPayloadBytes = 20;
    public const int DefaultDigipeaters = 1;
    public const double DefaultRetryMargin = 2.0;
    /// <summary>
    /// Cycle length in seconds; 1800 s at 15% gives a 270 s ALOHA budget, and at 5% gives a 90 s
    /// app share.
    /// </summary>
    public const int NetworkCycleSeconds = 1800;
    public const double SafeAlohaFraction = 0.15;
    public const double AppShareOfChannel = 0.05;

    /// <summary>
    /// Negative counts are clamped to zero; with a 60-byte payload and one digipeater this is 6 +
    /// 21 + 2 + 60 + 2 = 91 bytes.
    /// </summary>
    public static int TotalFrameBytes(int payloadBytes, int digipeaters)
    {
        int addresses = (MinAddresses + Math.Max(0, digipeaters)) * AddressFieldBytes;
        return FlagAndStuffingBytes + addresses + ControlPlusPidBytes + Math.Max(0, payloadBytes) + FcsBytes;
    }

    public static double SerializationSeconds(int totalFrameBytes, int baudRate)
    {
        // A zero or negative baud rate yields infinity, which MaxSafeFanoutMembers treats as zero
        // capacity.
        return baudRate > 0 ? (totalFrameBytes * 8.0) / baudRate : double.PositiveInfinity;
    }

    public static double SingleTransmissionSeconds(
        int payloadBytes,
        int digipeaters,
        int baudRate,
        double? txDelaySeconds = null)
    {
        // At 1200 baud, 91 bytes take 728/1200 ≈ 0.607 s, plus the 0.30 s default delay ≈ 0.907 s.
        return (txDelaySeconds ?? DefaultTxDelaySeconds)
               + SerializationSeconds(TotalFrameBytes(payloadBytes, digipeaters), baudRate);
    }

    public static double OneWayDeliverySeconds(
        int payloadBytes,
        int digipeaters,
        int baudRate,
        double? txDelaySeconds = null)
    {
        double single = SingleTransmissionSeconds(payloadBytes, digipeaters, baudRate, txDelaySeconds);
        // Each digipeater retransmits the whole frame, TX delay included, so one digipeater
        // doubles the time: about 1.813 s for the 91-byte frame.
        int hops = 1 + Math.Max(0, digipeaters);
        return single * hops;
    }

    public static double ConfirmedExchangeSeconds(
        int payloadBytes,
        int ackPayloadBytes,
        int digipeaters,
        int baudRate,
        double? retryMargin = null,
        double? txDelaySeconds = null)
    {
        // Margins below 1.0 are raised to 1.0, so the retry factor can never shrink the estimate.
        double margin = Math.Max(1.0, retryMargin ?? DefaultRetryMargin);
        double forward = OneWayDeliverySeconds(payloadBytes, digipeaters, baudRate, txDelaySeconds);
        double reverse = OneWayDeliverySeconds(ackPayloadBytes, digipeaters, baudRate, txDelaySeconds);
        // Defaults at 1200 baud: forward ≈ 1.813 s, a 51-byte ACK ≈ 0.64 s × 2 = 1.28 s, so (1.813
        // + 1.28) × 2 ≈ 6.19 s.
        return (forward + reverse) * margin;
    }

    public static double SafeChannelBudgetSeconds(
        double? safeFraction = null,
        int? cycleSeconds = null)
    {
        return (cycleSeconds ?? NetworkCycleSeconds) * (safeFraction ?? SafeAlohaFraction);
    }

    public static double AppBudgetSeconds(double? appShare = null, int? cycleSeconds = null)
    {
        return (cycleSeconds ?? NetworkCycleSeconds) * (appShare ?? AppShareOfChannel);
    }

    /// <summary>
    /// How many simultaneous confirmed exchanges (ACK each) fit in the app slice of the ALOHA budget.
    /// </summary>
    public static int MaxSafeFanoutMembers(
        int baudRate,
        int digipeaters = DefaultDigipeaters,
        int payloadBytes = DefaultPayloadBytes,
        int ackPayloadBytes = DefaultAckPayloadBytes,
        double? retryMargin = null,
        double? txDelaySeconds = null,
        double? appBudgetSecondsOverride = null)
    {
        double exchange = ConfirmedExchangeSeconds(
            payloadBytes, ackPayloadBytes, digipeaters, baudRate, retryMargin, txDelaySeconds);
        // Guards against dividing by zero or infinity and reports zero members instead.
        if (exchange <= 0 || double.IsInfinity(exchange))
        {
            return 0;
        }

        double app = appBudgetSecondsOverride ?? AppBudgetSeconds();
        // With the defaults at 1200 baud, 90 / 6.19 ≈ 14.55, floored to 14 members.
        return Math.Max(0, (int)Math.Floor(app / exchange));
    }

    public static RfCapacityResult Analyze(
        int baudRate,
        int digipeaters = DefaultDigipeaters,
        int payloadBytes = DefaultPayloadBytes,
        int ackPayloadBytes = DefaultAckPayloadBytes,
        double? retryMargin = null,
        double? txDelaySeconds = null,
        double? appBudgetSecondsOverride = null)
    {
        // Margin and TX delay are resolved once and passed down so every field in the result
        // uses the same values.
        double margin = Math.Max(1.0, retryMargin ?? DefaultRetryMargin);
        double txDelay = txDelaySeconds ?? DefaultTxDelaySeconds;
        int frameBytes = TotalFrameBytes(payloadBytes, digipeaters);
        double single = SingleTransmissionSeconds(payloadBytes, digipeaters, baudRate, txDelay);
        double oneWay = OneWayDeliverySeconds(payloadBytes, digipeaters, baudRate, txDelay);
        double exchange = ConfirmedExchangeSeconds(
            payloadBytes, ackPayloadBytes, digipeaters, baudRate, margin, txDelay);
        // This same app value is passed to MaxSafeFanoutMembers as its override, so the reported
        // budget and the member count agree.
        double app = appBudgetSecondsOverride ?? AppBudgetSeconds();
        int maxSafe = MaxSafeFanoutMembers(
            baudRate, digipeaters, payloadBytes, ackPayloadBytes, margin, txDelay, app);

        return new RfCapacityResult(
            BaudRate: baudRate,
            Digipeaters: digipeaters,
            MessagePayloadBytes: payloadBytes,
            AckPayloadBytes: ackPayloadBytes,
            TotalMessageFrameBytes: frameBytes,
            TxDelaySeconds: txDelay,
            SingleTransmissionSeconds: single,
            OneWayDeliverySeconds: oneWay,
            RetryMargin: margin,
            ConfirmedExchangeSeconds: exchange,
            AppBudgetSeconds: app,
            MaxSimultaneousSafeMembers: maxSafe);
    }
}
