/*
 * Decodes Mic-E positions, which split their data between the AX.25 destination callsign and the
 * info field. The six destination characters give the latitude digits, north/south, a longitude
 * offset of 100 and east/west, and the first three also give the message type. Info bytes 1 to 6
 * give longitude, speed and course, each stored as the value plus 28. Bytes 7 and 8 hold the
 * symbol and the rest is the comment. Any exception while decoding yields false.
 */
namespace AprsControl.Core.Aprs;

/// <summary>Mic-E position decoder.</summary>
public static class MicE
{
    public static bool TryDecode(string info, string destinationCall, out AprsPosition position)
    {
        position = null;
        if (string.IsNullOrEmpty(info) || info.Length < 9) return false;
        var dti = info[0];
        // Only these four data type identifiers are accepted.
        if (dti is not ('`' or '\'' or '\u001C' or '\u001D')) return false;
        if (string.IsNullOrEmpty(destinationCall) || destinationCall.Length < 6) return false;

        try
        {
            var dest = destinationCall.PadRight(6);
            var buf = new char[6];
            var ns = 'S';
            var lonOff = 0;
            var ew = 'E';

            // Example: destination S32U6T decodes to digits 332564, north, no offset and west, so
            // latitude is 33 degrees plus 25.64 minutes, about 33.4273.
            for (var i = 0; i < 6; i++)
                buf[i] = DecodeLatDigit(dest[i], i, ref ns, ref lonOff, ref ew);

            var messageType = DecodeMessageType(dest);

            // K and Z mark ambiguous digits as spaces, which are read as zero here.
            for (var i = 0; i < 6; i++)
                if (buf[i] == ' ') buf[i] = '0';

            var d = (buf[0] - '0') * 10 + (buf[1] - '0');
            var m = (buf[2] - '0') * 10 + (buf[3] - '0') + ((buf[4] - '0') * 10 + (buf[5] - '0')) / 100.0;
            var lat = d + m / 60.0;
            if (ns == 'S') lat = -lat;

            var lon = info[1] - 28;
            var lonMinutes = info[2] - 28;
            var lonHundredths = info[3] - 28;
            if (lonOff != 0)
                lon += 100;
            // With the offset applied, 180-189 maps to 100-109 and 190-199 maps to 0-9.
            if (lon >= 180 && lon <= 189) lon -= 80;
            else if (lon >= 190 && lon <= 199) lon -= 190;
            if (lonMinutes >= 60) lonMinutes -= 60;
            var londeg = lon + (lonMinutes + lonHundredths / 100.0) / 60.0;
            if (ew == 'W') londeg = -londeg;

            var sa = info[4] - 28;
            var dc = info[5] - 28;
            var se = info[6] - 28;
            // Example: sa 8, dc 37 and se 5 give a speed of 83 knots and a course of 705, which
            // becomes 305 after subtracting 400.
            var speed = sa * 10 + dc / 10;
            var course = dc % 10 * 100 + se;
            if (speed >= 800) speed -= 800;
            if (course >= 400) course -= 400;

            // Mic-E puts the symbol code before the table identifier.
            var symbolCode = info[7];
            var symbolTable = info[8];
            var comment = info.Length > 9 ? info[9..] : "";

            position = new AprsPosition
            {
                Latitude = lat,
                Longitude = londeg,
                SymbolTable = symbolTable,
                SymbolCode = symbolCode,
                Course = course,
                SpeedKnots = speed,
                Comment = comment,
                MessagingCapable = true,
                MicEMessage = messageType,
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static char DecodeLatDigit(char c, int index, ref char ns, ref int lonOffset, ref char ew)
    {
        char digit;
        bool custom;
        if (c is >= '0' and <= '9')
        {
            digit = c;
            custom = false;
        }
        else if (c is >= 'A' and <= 'K')
        {
            // A-J and P-Y give digits 0-9, and K and Z give a space. Only P-Z set the flag that
            // selects north, the +100 offset and west.
            digit = c == 'K' ? ' ' : (char)(c - 'A' + '0');
            custom = false;
        }
        else if (c is >= 'P' and <= 'Z')
        {
            digit = c == 'Z' ? ' ' : (char)(c - 'P' + '0');
            custom = true;
        }
        else
        {
            // Any other character reads as digit 0 with the flag clear.
            digit = '0';
            custom = false;
        }

        // Only positions 3, 4 and 5 carry these flags; earlier positions give digits only.
        switch (index)
        {
            case 3: ns = custom ? 'N' : 'S'; break;
            case 4: lonOffset = custom ? 100 : 0; break;
            case 5: ew = custom ? 'W' : 'E'; break;
        }

        return digit;
    }

    private static MicEMessageType DecodeMessageType(string dest)
    {
        int bits = 0;
        var custom = false;
        var std = false;
        for (var i = 0; i < 3; i++)
        {
            var c = dest[i];
            if (c is >= 'A' and <= 'K')
            {
                // Positions 0, 1 and 2 set bits 4, 2 and 1. Example: PPP sets all three as
                // standard, giving 7 and OffDuty. Mixing A-K and P-Z among the three gives
                // Unknown.
                bits |= 4 >> i;
                custom = true;
            }
            else if (c is >= 'P' and <= 'Z')
            {
                bits |= 4 >> i;
                std = true;
            }
        }

        // No bit set means all three characters fell outside A-K and P-Z, which decodes as
        // Emergency.
        if (bits == 0) return MicEMessageType.Emergency;
        if (std && custom) return MicEMessageType.Unknown;
        if (custom)
            return bits switch
            {
                7 => MicEMessageType.Custom0,
                6 => MicEMessageType.Custom1,
                5 => MicEMessageType.Custom2,
                4 => MicEMessageType.Custom3,
                3 => MicEMessageType.Custom4,
                2 => MicEMessageType.Custom5,
                _ => MicEMessageType.Custom6,
            };

        return bits switch
        {
            7 => MicEMessageType.OffDuty,
            6 => MicEMessageType.EnRoute,
            5 => MicEMessageType.InService,
            4 => MicEMessageType.Returning,
            3 => MicEMessageType.Committed,
            2 => MicEMessageType.Special,
            _ => MicEMessageType.Priority,
        };
    }
}
