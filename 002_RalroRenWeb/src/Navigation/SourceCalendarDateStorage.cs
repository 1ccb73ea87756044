/*
 * Names the two ways a calendar date can be stored: DateTime or Unix.
 */
namespace RalroRen.Web.Navigation;

internal enum SourceCalendarDateStorage { DateTime, Unix }
