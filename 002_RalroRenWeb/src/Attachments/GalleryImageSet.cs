/*
 * Holds a processed gallery image: its main bytes, named variant bytes and pixel dimensions.
 */
using System.Data.Common;
using RalroRen.Web.Attachments;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Attachments;

internal sealed record GalleryImageSet(byte[] Main, IReadOnlyDictionary<string, byte[]> Variants, int Width, int Height);
