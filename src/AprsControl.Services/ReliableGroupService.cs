using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Core.Util;
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

/// <summary>
/// Capacity snapshot for a reliable group at a specific radio speed. Recomputed live from the
/// configured baud rate so the cap can never drift from what the radio is actually set to.
/// </summary>
public sealed record ReliableGroupCapacity(
    int BaudRate,
    int MaxSafeMembers,
    int CurrentMembers,
    int RemainingSlots,
    double SecondsPerConfirmedExchange);

/// <summary>
/// The delivery progress of one member's copy of a reliable send, as reported by the
/// <see cref="ChatService"/> messaging plane for that member's chat thread.
/// </summary>
public sealed record ReliableMemberProgress(
    string Member,
    string MsgId,
    ChatDeliveryStatus Status);

/// <summary>
/// Reliable multi-recipient send: a bounded, tracked fan-out over the existing 1:1 messaging plane
/// (<see cref="ChatService"/>), gated by <see cref="RfAirtimeModel"/> so the group stays small enough
/// to confirm on the configured radio speed.
///
/// <list type="bullet">
/// <item><b>No UNPROTO to carry reliability.</b> UNPROTO is fire-and-forget on the air, so the
/// reliable group is a roster: each member is just a normal chat thread.</item>
/// <item><b>No new dispatch machinery.</b> Each member copy is an ordinary chat send; this service
/// only adds the admission control and the per-fan-out <c>msgId</c> bookkeeping on top of it.</item>
/// <item><b>Admission control, not best effort.</b> An over-cap group is <b>refused</b> before any of
/// its members are messaged, with the exact shortfall.</item>
/// <item><b>Live cap input.</b> The cap is derived on every call from the current baud rate, so
/// changing radio speed re-derives capacity without reconstructing anything.</item>
/// </list>
/// </summary>
public sealed class ReliableGroupService
{
    /// <summary>Human response window used in the derivation.</summary>
    private const int ResponseSeconds = 60;

    /// <summary>Packets the receiving station may need back, per the derivation.</summary>
    private const int ResponsePackets = 1;

    private readonly ReliableGroupMemberRepository _members;
    private readonly ReliableGroupSendRepository _sends;
    private readonly ChatService _chat;
    private readonly Func<int> _getBaudRate;

    public event Action? MembersChanged;

    /// <summary>
    /// One member's copy was handed to the messaging plane. Arguments: the reliable group name,
    /// the member callsign, and that copy's msgId.
    /// </summary>
    public event Action<string, string, string>? MemberQueued;

    public ReliableGroupService(
        ReliableGroupMemberRepository members,
        ReliableGroupSendRepository sends,
        ChatService chat,
        Func<int> getBaudRate)
    {
        _members = members;
        _sends = sends;
        _chat = chat;
        _getBaudRate = getBaudRate;
    }

    public static bool IsValidGroupName(string name) => UnprotoGroup.IsValidGroupName(name);

    public IReadOnlyList<string> ListMembers(string groupName) => _members.ListMembers(Normalize(groupName));

    /// <summary>
    /// The capacity of <paramref name="groupName"/> RIGHT NOW, against the current member count.
    /// </summary>
    public ReliableGroupCapacity GetCapacity(string groupName)
    {
        // The baud rate is read on every call, so a speed change takes effect on the next add or
        // send without rebuilding the service.
        var baud = _getBaudRate();
        // candidateMembers is fixed at 20 here; only MaxSafeFanoutMembers and
        // ConfirmedExchangeSeconds are used from the result.
        var analysis = RfAirtimeModel.Analyze(
            baudRate: baud,
            responsePackets: ResponsePackets,
            responseWindowSeconds: ResponseSeconds,
            candidateMembers: 20);

        var current = _members.CountMembers(Normalize(groupName));
        // Clamped at zero so a roster already above the cap, for example after the baud rate was
        // lowered, reports 0 remaining rather than a negative count.
        var remaining = Math.Max(0, analysis.MaxSafeFanoutMembers - current);
        return new ReliableGroupCapacity(baud, analysis.MaxSafeFanoutMembers, current, remaining, analysis.ConfirmedExchangeSeconds);
    }

    public void AddMember(string groupName, string callsign)
    {
        if (!IsValidGroupName(groupName))
            throw new ArgumentException($"'{groupName}' is not a valid group name (1-6 alphanumeric characters).", nameof(groupName));
        if (!Ax25Address.TryParse(callsign, out var address))
            throw new ArgumentException($"'{callsign}' is not a valid AX.25 callsign.", nameof(callsign));

        var normalized = Normalize(groupName);
        // GetCapacity normalizes again; passing the already normalized name gives the same key.
        var capacity = GetCapacity(normalized);
        // Uses >= because the check runs before the add: with a cap of 4 and 4 members, the fifth
        // is refused.
        if (capacity.CurrentMembers >= capacity.MaxSafeMembers)
        {
            AppLogger.Info("ReliableGroup",
                $"REJECTED add {address.ToCallSsid()} to {normalized}: at cap {capacity.CurrentMembers}/{capacity.MaxSafeMembers} members @ {capacity.BaudRate} bps");
            throw new InvalidOperationException(
                $"Reliable group \"{normalized}\" is at its derived safe capacity ({capacity.MaxSafeMembers} members at {capacity.BaudRate} bps). " +
                "Adding more members would exceed this station's self-imposed airtime budget (see docs/MESSAGING_CAPACITY.md). " +
                "Remove a member, or use the open channel (UNPROTO) instead for a larger, best-effort audience.");
        }

        // The stored callsign is the parsed address's canonical form, not the raw input, so
        // RemoveMember must parse the same way to match it.
        _members.Add(normalized, address.ToCallSsid());
        AppLogger.Info("ReliableGroup", $"member added: {address.ToCallSsid()} -> {normalized} ({capacity.CurrentMembers + 1}/{capacity.MaxSafeMembers} @ {capacity.BaudRate} bps)");
        // Raised only after the repository write, so listeners that re-read the roster see the new
        // member.
        MembersChanged?.Invoke();
    }

    public void RemoveMember(string groupName, string callsign)
    {
        // An unparseable callsign returns silently without raising MembersChanged, unlike
        // AddMember which throws.
        if (!Ax25Address.TryParse(callsign, out var address)) return;
        _members.Remove(Normalize(groupName), address.ToCallSsid());
        MembersChanged?.Invoke();
    }

    /// <summary>
    /// Admission-controls, then fans <paramref name="text"/> out to every member as an independent,
    /// individually tracked 1:1 send, and returns the batch id the caller uses to watch progress.
    /// </summary>
    /// <exception cref="InvalidOperationException">The group has no members, or its roster is above the derived cap.</exception>
    /// <exception cref="ArgumentException">The text doesn't fit a single APRS line, which would make per-member delivery tracking meaningless.</exception>
    public async Task<string> SendAsync(string groupName, string text, CancellationToken ct = default)
    {
        var normalized = Normalize(groupName);
        var members = ListMembers(normalized);
        if (members.Count == 0)
            throw new InvalidOperationException($"Reliable group \"{normalized}\" has no members yet.");

        // Reliable delivery is tracked PER MEMBER. A body that needs multipart chunking would make
        // one "delivered" status ambiguous about which chunk landed, so the group path refuses it.
        if (text.Length > MultipartSplitter.MaxBody)
            throw new ArgumentException(
                $"Reliable group messages must fit a single APRS line (max {MultipartSplitter.MaxBody} chars) to keep per-member tracking and airtime bounded.",
                nameof(text));

        // Checked again at send time because the baud rate may have dropped since members were
        // added, leaving a roster that was legal then but is over the cap now.
        var capacity = GetCapacity(normalized);
        if (members.Count > capacity.MaxSafeMembers)
        {
            AppLogger.Info("ReliableGroup",
                $"REJECTED send to {normalized}: {members.Count} members exceeds cap {capacity.MaxSafeMembers} @ {capacity.BaudRate} bps");
            throw new InvalidOperationException(
                $"Reliable group \"{normalized}\" has {members.Count} members, above the derived safe cap of {capacity.MaxSafeMembers} at {capacity.BaudRate} bps. " +
                "Remove members before sending.");
        }

        // The first 8 hex characters of a GUID, 32 bits of randomness, identify the batch in the
        // send records.
        var batchId = Guid.NewGuid().ToString("N")[..8];
        AppLogger.Info("ReliableGroup",
            $"fan-out start: group={normalized} batch={batchId} members={members.Count} " +
            $"estCost={capacity.SecondsPerConfirmedExchange * members.Count:0.0}s @ {capacity.BaudRate} bps");

        foreach (var member in members)
        {
            // Cancellation is checked between members, so a cancelled send can leave earlier
            // members messaged and recorded while later ones are never sent.
            ct.ThrowIfCancellationRequested();
            var ids = await _chat.SendChatAsync(member, text, ct, true);
            // A member whose send returned no msgId gets no send record, so it is absent from
            // GetBatchProgress rather than shown as failed.
            if (ids.Count <= 0)
                continue;

            // Only the first msgId is recorded; the 67-character limit above is meant to keep each
            // copy to a single id.
            _sends.RecordSend(normalized, batchId, member, ids[0]);
            MemberQueued?.Invoke(normalized, member, ids[0]);
        }

        return batchId;
    }

    /// <summary>
    /// The live delivery state of every member copy in a batch, looked up by each copy's msgId in
    /// that member's chat thread.
    /// </summary>
    public IReadOnlyList<ReliableMemberProgress> GetBatchProgress(string groupName, string batchId)
    {
        var normalized = Normalize(groupName);
        var sends = _sends.ListBatch(normalized, batchId);
        var result = new List<ReliableMemberProgress>(sends.Count);

        foreach (var send in sends)
        {
            // The thread key must be normalized the same way the chat plane keys its threads, or
            // the msgId lookup finds nothing.
            var thread = MultipartSplitter.NormalizeThreadKey(send.Member);
            // An unknown msgId becomes the enum's default value instead of an error.
            var status = _chat.GetStatusByMsgId(thread, send.MsgId).GetValueOrDefault();

            result.Add(new ReliableMemberProgress(send.Member, send.MsgId, status));
        }

        return result;
    }

    public string? LatestBatchId(string groupName) => _sends.LatestBatchId(Normalize(groupName));

    // Uppercased, not just trimmed, so "myteam" and "MYTEAM" name the same roster.
    private static string Normalize(string groupName) => groupName.Trim().ToUpperInvariant();
}
