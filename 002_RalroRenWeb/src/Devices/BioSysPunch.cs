/*
 * Immutable value record carrying one punch's local time and three integer codes.
 */
using System;
using System.Net.Http;
using System.Net.Mime;
using System.Text.Json;
using RalroRen.Web.Pascal;
namespace RalroRen.Web.Devices;
internal sealed record BioSysPunch(DateTime LocalTime,int Enrollment,int Direction,int Verification);
