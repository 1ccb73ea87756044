/*
 * Records for a publisher announcement feed: a schema number and a list of announcements, each
 * with text, optional HTML and images, and an optional start and end time.
 */
using System;

namespace RalroRen.Desktop;

internal sealed record PublisherAnnouncementImage(string Url, string Alt = "");

internal sealed record PublisherAnnouncement(
string Id,
string Title,
string Message,
string Presentation,
string Frequency,
string Html = null,
PublisherAnnouncementImage[] Images = null,
DateTimeOffset? StartsAt = null,
DateTimeOffset? EndsAt = null);

internal sealed record PublisherAnnouncementManifest(int Schema, PublisherAnnouncement[] Announcements);
