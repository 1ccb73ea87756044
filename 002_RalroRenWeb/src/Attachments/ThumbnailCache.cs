/*
 * Caches generated JPEG thumbnails on disk under the SHA-256 of a source identity, and keeps
 * revision tokens per database, table and record. GetAsync locks one of 32 striped gates, serves a
 * valid cached file or runs the generator, writes the result through a temporary file and may then
 * sweep down to a size cap. Invalidate rewrites a token file, and Revision combines the three
 * token levels into one string.
 */
using System;using System.IO;using System.Linq;using System.Reflection;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Threading;using System.Threading.Tasks;using Microsoft.Extensions.Configuration;using RalroRen.Web.Database;
namespace RalroRen.Web.Attachments;
public sealed class ThumbnailCache{
/// <summary>
/// The first two hex digits of a key pick a stripe by modulo, so "a7" (167) goes to stripe 7 and
/// unrelated keys can share a gate; _sweep and _lastSweep allow one sweep at a time and none within
/// five minutes of the last finished one.
/// </summary>
readonly SemaphoreSlim[] _locks=Enumerable.Range(0,32).Select(_=>new SemaphoreSlim(1)).ToArray();readonly SemaphoreSlim _sweep=new(1);DateTime _lastSweep=DateTime.MinValue;readonly long _maximumBytes;
/// <summary>
/// The size cap defaults to 256 MiB and is clamped into 1 MiB–2 GiB, so a configured 1000 becomes 1
/// MiB.
/// </summary>
public ThumbnailCache(IConfiguration configuration){DirectoryPath=Path.GetFullPath(configuration["ThumbnailCachePath"]??ProductIdentity.LocalPath("miniatury","v1"));_maximumBytes=Math.Clamp(configuration.GetValue("ThumbnailCacheMaximumBytes",256L*1024*1024),1L*1024*1024,2L*1024*1024*1024);}
/// <summary>
/// Serializing the five values as one JSON object keeps field boundaries distinct before hashing,
/// so table "a" with owner "bc" differs from "ab" with "c"; any name becomes a fixed 64-hex file
/// name.
/// </summary>
string RevisionPath(ConnectionInfo info,string table,string owner){byte[] source=Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{info.Host,info.Port,info.Database,table,owner}));return Path.Combine(DirectoryPath,"revisions",Convert.ToHexString(SHA256.HashData(source)).ToLowerInvariant()+".txt");}
/// <summary>
/// Moving a temporary file over the token swaps it whole, so readers see the old or the new token;
/// the finally removes a temporary file the move did not consume.
/// </summary>
public void Invalidate(ConnectionInfo info,string table,string owner){SafeDirectory();var path=RevisionPath(info,table,owner);var directory=Path.GetDirectoryName(path)!;Directory.CreateDirectory(directory);if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)throw new ApiException(422,"thumbnail_directory","Katalog miniaturek nie może być dowiązaniem.");var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(temporary,Guid.NewGuid().ToString("N"));File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}}
public void InvalidateDatabase(ConnectionInfo info)=>Invalidate(info,"*","*");
/// <summary>
/// A missing file reports attributes of -1 and reads as "0"; a link, a linked directory or a file
/// over 64 bytes raises a 422, and content that is not exactly 32 hex digits also reads "0". If
/// only the record was invalidated, the result is "0:0:" plus its token. IO and access errors give
/// null.
/// </summary>
internal string? Revision(ConnectionInfo info,string table,string owner){string Read(string sourceTable,string record){var path=RevisionPath(info,sourceTable,record);var file=new FileInfo(path);var attributes=file.Attributes;if(attributes==(FileAttributes)(-1))return "0";if((File.GetAttributes(file.DirectoryName!)&FileAttributes.ReparsePoint)!=0||(attributes&FileAttributes.ReparsePoint)!=0||file.Length>64)throw new ApiException(422,"thumbnail_directory","Nieprawidłowy znacznik odświeżenia miniatury.");var text=File.ReadAllText(path);return text.Length==32&&text.All(char.IsAsciiHexDigit)?text:"0";}try{return Read("*","*")+":"+Read(table,"*")+":"+Read(table,owner);}catch(Exception exception) when(exception is IOException||exception is UnauthorizedAccessException)
{return null;}}
/// <summary>
/// Requires the JPEG start bytes FF D8 and end bytes FF D9, with a length from 5 bytes up to 8 MiB;
/// both cached files and generator output must pass.
/// </summary>
public string DirectoryPath{get;}static bool Valid(byte[] data)=>data.Length>4&&data.Length<=8*1024*1024&&data[0]==0xFF&&data[1]==0xD8&&data[^2]==0xFF&&data[^1]==0xD9;
/// <summary>
/// The gate is awaited before the try, so a cancelled wait releases nothing; holding it makes a
/// second caller for the same key wait and then hit the first caller's file. A hit refreshes the
/// write time at most once a minute, for the oldest-first sweep. A read error disables writing, and
/// write or sweep errors are swallowed unless cancellation was requested.
/// </summary>
public async Task<byte[]> GetAsync(string sourceIdentity,Func<CancellationToken,Task<byte[]>> generate,CancellationToken ct=default){string key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sourceIdentity))).ToLowerInvariant();string path=Path.Combine(DirectoryPath,key+".jpg");var gate=_locks[Convert.ToInt32(key[..2],16)%_locks.Length];await gate.WaitAsync(ct);try{bool canCache=true;try{SafeDirectory();if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)==0&&new FileInfo(path).Length<=8*1024*1024){var cached=await File.ReadAllBytesAsync(path,ct);if(Valid(cached)){try{if(File.GetLastWriteTimeUtc(path)<DateTime.UtcNow.AddMinutes(-1))File.SetLastWriteTimeUtc(path,DateTime.UtcNow);}catch(Exception exception) when(exception is IOException||exception is UnauthorizedAccessException){}return cached;}}}catch(Exception exception) when(exception is IOException||exception is UnauthorizedAccessException){canCache=false;}var bytes=await generate(ct);if(!Valid(bytes))throw new ApiException(422,"thumbnail_image","Nie udało się wygenerować miniatury JPEG.");ct.ThrowIfCancellationRequested();if(!canCache)return bytes;var temporary=Path.Combine(DirectoryPath,key+"."+Guid.NewGuid().ToString("N")+".tmp");try{try{await File.WriteAllBytesAsync(temporary,bytes,ct);ct.ThrowIfCancellationRequested();File.Move(temporary,path,true);}finally{if(File.Exists(temporary))File.Delete(temporary);}await SweepAsync(ct);}catch(Exception exception) when(exception is IOException||exception is UnauthorizedAccessException){ct.ThrowIfCancellationRequested();}return bytes;}finally{gate.Release();}}
/// <summary>
/// Walks upward only while the full name still starts with DirectoryPath, rejecting any reparse
/// point it meets.
/// </summary>
void SafeDirectory(){Directory.CreateDirectory(DirectoryPath);var directory=new DirectoryInfo(DirectoryPath);while(directory!=null&&directory.FullName.StartsWith(DirectoryPath,StringComparison.OrdinalIgnoreCase)){if((directory.Attributes&FileAttributes.ReparsePoint)!=0)throw new ApiException(422,"thumbnail_directory","Katalog miniaturek nie może być dowiązaniem.");directory=directory.Parent;}}
/// <summary>
/// WaitAsync(0) skips the sweep rather than queuing behind one already running. Only top-level
/// names of 64 hex digits plus ".jpg" count, which leaves out temporary files and the revisions
/// folder. Files are deleted oldest first until the total fits: 300 MiB stored against 256 MiB
/// drops about 44 MiB. A failed delete stays counted.
/// </summary>
async Task SweepAsync(CancellationToken ct){if(_lastSweep>DateTime.UtcNow.AddMinutes(-5)||!await _sweep.WaitAsync(0,ct))return;try{var files=new DirectoryInfo(DirectoryPath).EnumerateFiles("*.jpg").Where(f=>f.Name.Length==64+4&&f.Name[..64].All(c=>char.IsAsciiHexDigit(c))&&(f.Attributes&FileAttributes.ReparsePoint)==0).OrderBy(f=>f.LastWriteTimeUtc).ToArray();long length=files.Sum(f=>f.Length);foreach(var file in files){if(length<=_maximumBytes)break;try{long deleted=file.Length;file.Delete();length-=deleted;}catch(IOException){}}_lastSweep=DateTime.UtcNow;}finally{_sweep.Release();}}}
