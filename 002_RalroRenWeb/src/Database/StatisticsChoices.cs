/*
 * One batch of statistics choices; HasMore signals that further items exist beyond this list.
 */
namespace RalroRen.Web.Database;

public sealed record StatisticsChoices(IReadOnlyList<Navigation.StatisticsChoice> Items, bool HasMore);
