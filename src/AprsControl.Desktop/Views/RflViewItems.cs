using System;
using System.Globalization;
using System.Linq;
using AprsControl.Core.Rfl;
namespace AprsControl.Desktop.Views;
public sealed class RflEventItem {
public RflEventItem(RflEvent ev) {
EventId = ev.EventId;
// Only the pair of EventId "DFLT" and Name "GENERAL", each matched ignoring case, gets the
// translated default label; any other event keeps its own name.
string name = ev.EventId.Equals ("DFLT", StringComparison.OrdinalIgnoreCase) && ev.Name.Equals (
"GENERAL", StringComparison.OrdinalIgnoreCase) ? App.Tr ("Rfl.Event.Default") : ev.Name;
string dates = RflCodec.FormatEventDate (ev.EventDate);
// Blank parts are dropped before joining, so a name "Race", empty dates and place "Town" give
// "Race — Town" with no stray separator.
var parts = new [] {
name,
dates,
ev.Place
}.Where (p => !string.IsNullOrWhiteSpace (p));
Display = string.Join (" — ", parts);
// When all three parts are blank, the EventId is shown instead.
if (Display.Length == 0) Display = ev.EventId;
}
public string EventId {
get;
}
public string Display {
get;
}
public override string ToString () => Display;
}
public sealed class RflGridRow {
public RflGridRow(RflRegistry row) {
Status = row.Status;
FullName = row.FullName;
// A missing age becomes an empty string rather than null.
AgeText = row.Age?.ToString (CultureInfo.InvariantCulture) ?? "";
Gender = row.Gender;
LocationName = row.LocationName;
CallsignOwner = row.CallsignOwner;
Origin = row.IsLocal ? App.Tr ("Rfl.Origin.Local") : App.Tr ("Rfl.Origin.Heard");
// The timestamp is shifted to local time and shown as short date and time in the user's culture.
WhenLocal = row.Timestamp.ToLocalTime ().ToString ("g", CultureInfo.CurrentCulture);
}
public string Status {
get;
}
public string FullName {
get;
}
public string AgeText {
get;
}
public string Gender {
get;
}
public string LocationName {
get;
}
public string CallsignOwner {
get;
}
public string Origin {
get;
}
public string WhenLocal {
get;
}
}
