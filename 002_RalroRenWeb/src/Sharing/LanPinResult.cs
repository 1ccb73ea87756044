/*
 * Lists the outcomes of a LAN PIN check: accepted, rejected or throttled.
 */
namespace RalroRen.Web.Sharing;

public enum LanPinResult { Accepted, Rejected, Throttled }
