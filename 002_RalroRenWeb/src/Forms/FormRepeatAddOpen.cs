using System.Collections.ObjectModel;
using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>
/// Seed for repeat-add forms. Capture copies the origin, defaults and bindings and clears
/// the record identities so the repeated form starts a new record.
/// </summary>
sealed record FormRepeatAddOpen(FormNavigationOrigin Origin,IReadOnlyDictionary<string,string> Defaults,
 SourceCalendarFormBinding Calendar,string VirtualDialog) {
  /// <summary>Optional resource-planner binding, reset for a new record on capture.</summary>
  internal SourceResourcePlannerFormBinding ResourcePlanner{get;init;}
 internal static FormRepeatAddOpen Capture(FormNavigationOrigin origin,IReadOnlyDictionary<string,string> defaults,
  SourceCalendarFormBinding calendar,string virtualDialog,SourceResourcePlannerFormBinding resourcePlanner=null){
  // The origin is copied with `with`, so the seed holds its own record.
  var copiedOrigin=origin is null?null:origin with{};
  // Defaults are copied into a new case-insensitive dictionary, so later changes to the source do
  // not reach the seed; null gives an empty map.
  var values=new ReadOnlyDictionary<string,string>(new Dictionary<string,string>(defaults??
   new Dictionary<string,string>(),StringComparer.OrdinalIgnoreCase));
  // Zero ids and cleared expected times make the copied calendar binding describe a new event,
  // not the captured one.
  var copiedCalendar=calendar is null?null:calendar with{RecordId="0",EventId="0",ExpectedStart=null,ExpectedEnd=null};
  // The resource-planner binding is copied with a zero record id and no operation token, and is
  // marked as a repeat.
  return new FormRepeatAddOpen(copiedOrigin,values,copiedCalendar,virtualDialog){ResourcePlanner=resourcePlanner is null?null:resourcePlanner with{RecordId="0",OperationToken=null,Repeat=true}};}
}
