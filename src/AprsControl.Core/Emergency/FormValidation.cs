using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;

namespace AprsControl.Core.Emergency;

/// <summary>Result of validating an <see cref="EmergencyFormModel"/> for build or PTT.</summary>
public sealed record FormValidation(bool IsValid, IReadOnlyList<string> Errors);
